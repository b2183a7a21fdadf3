/*
 * Writes CascadingValue components into a render tree, with TValue inferred from the value
 * argument so the calling markup need not name the type. The first three methods set a Name, and
 * the last sets none.
 */
namespace __Blazor.MAUI.Blazor.Components.Routes
{
    /// <summary>
    /// The helper that the Razor compiler writes for Routes.razor: each method opens a
    /// CascadingValue of the inferred type with the parameters it is given.
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Opens the component at sequence number seq, adds Name, Value and ChildContent at their
        /// own sequence numbers, then closes it. The numbers come from the caller and have to stay
        /// the same for a given call site on every render, so that Blazor's diffing can match
        /// frames between renders.
        /// </summary>
        public static void CreateCascadingValue_0<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, string __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<TValue>>(seq);
            __builder.AddComponentParameter(__seq0, "Name", __arg0);
            __builder.AddComponentParameter(__seq1, "Value", __arg1);
            __builder.AddComponentParameter(__seq2, "ChildContent", __arg2);
            __builder.CloseComponent();
        }

        /// <summary>
        /// Takes the same parameters as _0 and forwards them unchanged, so _0, _1 and _2 all build
        /// the same named CascadingValue.
        /// </summary>
        public static void CreateCascadingValue_1<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, string __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2)
            => CreateCascadingValue_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2);

        public static void CreateCascadingValue_2<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, string __arg0, int __seq1, TValue __arg1, int __seq2, global::Microsoft.AspNetCore.Components.RenderFragment __arg2)
            => CreateCascadingValue_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2);

        /// <summary>
        /// Without a Name, the CascadingValue is matched to descendants' cascading parameters by
        /// type instead of by name.
        /// </summary>
        public static void CreateCascadingValue_3<TValue>(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder, int seq, int __seq0, TValue __arg0, int __seq1, global::Microsoft.AspNetCore.Components.RenderFragment __arg1)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<TValue>>(seq);
            __builder.AddComponentParameter(__seq0, "Value", __arg0);
            __builder.AddComponentParameter(__seq1, "ChildContent", __arg1);
            __builder.CloseComponent();
        }
    }
}
