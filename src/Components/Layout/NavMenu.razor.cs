/*
 * Builds the side navigation menu as a render tree: a header row with a translated title, a
 * toggler checkbox, and a scrollable list of links to home, two document-list pages, a group of
 * conversion pages shown only when signed in, and preferences. Two private flags decide whether
 * each fold-out group's items are visible, and clicking a group's heading flips its flag and
 * re-renders the menu. On initialization the component subscribes to the localization service and
 * the authentication state, so either change re-renders it, which re-runs every Translate call and
 * the sign-in check. Dispose removes both subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using MAUI.Blazor.Contexts;
using MAUI.Blazor.Services.Localization;

namespace MAUI.Blazor.Components.Layout
{
    /// <summary>
    /// Implements IDisposable so the renderer calls Dispose when the menu leaves the page, which is
    /// where the event handlers added in OnInitialized are removed.
    /// </summary>
    public class NavMenu : ComponentBase, IDisposable
    {
        /// <summary>
        /// Injected by the framework before OnInitialized runs, so it is already set when the
        /// subscription there happens.
        /// </summary>
        [Inject] private LocalizationService localizationService { get; set; }

        /// <summary>
        /// Read on every render through IsLoggedIn to decide whether the conversion group is built
        /// at all.
        /// </summary>
        [Inject] private AuthenticationState AuthState { get; set; }
        /// <summary>
        /// Open state of the signed-in conversion group; starts false, so that group's items begin
        /// hidden. It lives only as long as this component instance.
        /// </summary>
        private bool isDropdownActive = false;
        /// <summary>
        /// Open state of the document-list group; starts false, so "All Documents" and "Detail
        /// Search" begin hidden.
        /// </summary>
        private bool isListDropdownActive = false;

        /// <summary>
        /// Evaluated on each render for each conversion item. For example, with isDropdownActive
        /// false every item gets the Bootstrap d-none class and is hidden, and after one heading
        /// click it gets d-block and is shown.
        /// </summary>
        private string DynamicClass => isDropdownActive ? "nav-item px-3 d-block" : "nav-item px-3  d-none";
        /// <summary>
        /// Same switch as DynamicClass, but driven by isListDropdownActive for the two
        /// document-list items.
        /// </summary>
        private string DynamicClassList => isListDropdownActive ? "nav-item px-3 d-block" : "nav-item px-3  d-none";

        /// <summary>
        /// Runs once per instance, before the first render, so the menu reacts to language and
        /// sign-in changes from the start.
        /// </summary>
        protected override void OnInitialized()
        {
            // StateHasChanged is passed as a method group, so a language change queues a re-render
            // in which every Translate call runs again and the labels change language.
            localizationService.OnLangChanged += StateHasChanged;
            // A sign-in or sign-out re-renders the menu, which re-evaluates IsLoggedIn and adds or
            // removes the conversion group.
            AuthState.StateChanged += StateHasChanged;
        }

        /// <summary>
        /// Detaches the menu from the authentication state and the shared localization service, so
        /// a discarded menu is no longer re-rendered when sign-in or the language changes.
        /// </summary>
        public void Dispose()
        {
            // Removing the same method group that was added matches on both target and method, so
            // exactly this instance's handlers are detached and other subscribers keep theirs.
            AuthState.StateChanged -= StateHasChanged;
            localizationService.OnLangChanged -= StateHasChanged;
        }

        /// <summary>
        /// Each frame carries a constant sequence number that Blazor's diffing uses to match frames
        /// between renders. New frames need numbers that are unique in this method, and a number
        /// must never be reused for a different element.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "top-row ps-3 navbar navbar-dark");
            __builder.AddAttribute(2, "b-o5rocka9zx");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "container-fluid");
            __builder.AddAttribute(5, "b-o5rocka9zx");
            __builder.OpenElement(6, "a");
            __builder.AddAttribute(7, "class", "navbar-brand");
            __builder.AddAttribute(8, "href");
            __builder.AddAttribute(9, "b-o5rocka9zx");
            // The header title goes through Translate on each render, so it follows the current
            // language.
            __builder.AddContent(10, "Menu".Translate());
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The click script on the scrollable list finds this checkbox with
            // document.querySelector('.navbar-toggler'), which returns the first match. Another
            // element with that class placed earlier in the page would be clicked instead.
            __builder.AddMarkupContent(11, "\r\n\r\n<input type=\"checkbox\" title=\"Navigation menu\" class=\"navbar-toggler\" b-o5rocka9zx>\r\n\r\n");
            // The click script on this wrapper checks event.target.closest('.dropdown-toggle'), so
            // both group headings must keep the dropdown-toggle class, or clicking one would also
            // close the menu.
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "nav-scrollable");
            // Any click inside the menu but on a fold-out toggle clicks the toggler checkbox. On a
            // narrow layout this closes the menu after a link is chosen.
            __builder.AddAttribute(14, "onclick", "if (!event.target.closest('.dropdown-toggle')) document.querySelector('.navbar-toggler').click()");
            __builder.AddAttribute(15, "b-o5rocka9zx");
            __builder.OpenElement(16, "nav");
            __builder.AddAttribute(17, "class", "flex-column");
            __builder.AddAttribute(18, "b-o5rocka9zx");
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "nav-item px-3");
            __builder.AddAttribute(21, "b-o5rocka9zx");
            // NavLink adds an active class when its href matches the current address.
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(22);
            __builder.AddComponentParameter(23, "class", "nav-link");
            __builder.AddComponentParameter(24, "href", "/");
            // NavLinkMatch.All marks the link active only on an exact address match. With Prefix,
            // "/" would match every page and the home link would always be highlighted.
            __builder.AddComponentParameter(25, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(27, "<i class=\"bi bi-house\" b-o5rocka9zx></i> ");
                __builder2.AddContent(28, "Homepage".Translate());
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\r\n\r\n\r\n\r\n        ");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "nav-item dropdown px-3");
            __builder.AddAttribute(32, "b-o5rocka9zx");
            __builder.OpenElement(33, "a");
            __builder.AddAttribute(34, "class", "nav-link dropdown-toggle");
            // The callback is created with this component as receiver, so after the flag flips the
            // component re-renders and DynamicClassList is read again. For example, the first
            // click shows both list items and the second hides them.
            __builder.AddAttribute(35, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                           () => isListDropdownActive = !isListDropdownActive
            ));
            __builder.AddAttribute(36, "href", "#");
            __builder.AddAttribute(37, "id", "dropdownMenuLink");
            __builder.AddAttribute(38, "role", "button");
            __builder.AddAttribute(39, "data-bs-toggle", "dropdown");
            __builder.AddAttribute(40, "aria-expanded", "false");
            __builder.AddAttribute(41, "b-o5rocka9zx");
            __builder.AddMarkupContent(42, "<i class=\"bi bi-list-columns-reverse\" b-o5rocka9zx></i> ");
            __builder.AddContent(43, "Document List".Translate());
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\r\n            ");
            __builder.OpenElement(45, "div");
            // The class is read here during rendering, so toggling the flag has no visible effect
            // until the re-render that follows the click.
            __builder.AddAttribute(46, "class", 
                            DynamicClassList
            );
            __builder.AddAttribute(47, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(48);
            __builder.AddComponentParameter(49, "class", "nav-link");
            // This and the other top-level links use rooted paths, while the conversion links
            // below have no leading slash and resolve against the document's base address.
            __builder.AddComponentParameter(50, "href", "/ocr-list");
            __builder.AddComponentParameter(51, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(52, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Only the label is translated. The route stays fixed whatever the language.
                __builder2.AddContent(53, "All Documents".Translate());
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(54, "\r\n            ");
            __builder.OpenElement(55, "div");
            __builder.AddAttribute(56, "class", 
                            DynamicClassList
            );
            __builder.AddAttribute(57, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(58);
            __builder.AddComponentParameter(59, "class", "nav-link");
            __builder.AddComponentParameter(60, "href", "/ocr-search");
            __builder.AddComponentParameter(61, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(62, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(63, "Detail Search".Translate());
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
 // The frames inside this block use sequence numbers 64 to 127, which appear nowhere else, so when
 // IsLoggedIn flips the differ adds or removes exactly this group. isDropdownActive is not reset
 // while the group is hidden: if it was open at sign-out, it reappears open at the next sign-in.
 if(AuthState.IsLoggedIn)
        { 
            __builder.OpenElement(64, "div");
            __builder.AddAttribute(65, "class", "nav-item dropdown px-3");
            __builder.AddAttribute(66, "b-o5rocka9zx");
            __builder.OpenElement(67, "a");
            __builder.AddAttribute(68, "class", "nav-link dropdown-toggle");
            // Flips isDropdownActive and re-renders, which switches all five conversion items
            // between d-block and d-none together.
            __builder.AddAttribute(69, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                           () => isDropdownActive = !isDropdownActive
            ));
            __builder.AddAttribute(70, "href", "#");
            __builder.AddAttribute(71, "id", "dropdownMenuLink");
            __builder.AddAttribute(72, "role", "button");
            __builder.AddAttribute(73, "data-bs-toggle", "dropdown");
            __builder.AddAttribute(74, "aria-expanded", "false");
            __builder.AddAttribute(75, "b-o5rocka9zx");
            __builder.AddMarkupContent(76, "<i class=\"bi bi-arrow-repeat\" b-o5rocka9zx></i> ");
            __builder.AddContent(77, "Ocr Actions".Translate());
            __builder.CloseElement();
            __builder.AddMarkupContent(78, "\r\n                ");
            __builder.OpenElement(79, "div");
            // All five conversion items share DynamicClass, so they can only be shown or hidden as
            // one group.
            __builder.AddAttribute(80, "class", 
                            DynamicClass
            );
            __builder.AddAttribute(81, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(82);
            __builder.AddComponentParameter(83, "class", "nav-link");
            // A relative href such as "jpg-to-pdf" is resolved against the document's base address
            // rather than the current page.
            __builder.AddComponentParameter(84, "href", "jpg-to-pdf");
            __builder.AddComponentParameter(85, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(86, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Unlike the other labels, the conversion labels are fixed markup and do not pass
                // through Translate, so they stay the same when the language changes.
                __builder2.AddMarkupContent(87, "\r\n                        JPG/JPEG to PDF\r\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(88, "\r\n                ");
            __builder.OpenElement(89, "div");
            __builder.AddAttribute(90, "class", 
                            DynamicClass
            );
            __builder.AddAttribute(91, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(92);
            __builder.AddComponentParameter(93, "class", "nav-link");
            __builder.AddComponentParameter(94, "href", "png-to-pdf");
            __builder.AddComponentParameter(95, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(96, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(97, "\r\n                        PNG to PDF\r\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\r\n                ");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", 
                            DynamicClass
            );
            __builder.AddAttribute(101, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(102);
            __builder.AddComponentParameter(103, "class", "nav-link");
            __builder.AddComponentParameter(104, "href", "tiff-to-pdf");
            __builder.AddComponentParameter(105, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(106, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(107, "\r\n                        TIFF to PDF\r\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\r\n                ");
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", 
                            DynamicClass
            );
            __builder.AddAttribute(111, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(112);
            __builder.AddComponentParameter(113, "class", "nav-link");
            __builder.AddComponentParameter(114, "href", "word-to-pdf");
            __builder.AddComponentParameter(115, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(116, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(117, "\r\n                        Word to PDF\r\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(118, "\r\n                 ");
            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", 
                             DynamicClass
            );
            __builder.AddAttribute(121, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(122);
            __builder.AddComponentParameter(123, "class", "nav-link");
            __builder.AddComponentParameter(124, "href", "pdf-to-pdf");
            __builder.AddComponentParameter(125, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(126, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(127, "\r\n                        PDF to OCR PDF\r\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        } 
            // The preferences link sits outside the sign-in check, so it is built whether or not
            // the user is signed in.
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "nav-item px-3");
            __builder.AddAttribute(130, "b-o5rocka9zx");
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.NavLink>(131);
            __builder.AddComponentParameter(132, "class", "nav-link");
            __builder.AddComponentParameter(133, "href", "/preferences");
            __builder.AddComponentParameter(134, "Match", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch>(global::Microsoft.AspNetCore.Components.Routing.NavLinkMatch.All));
            __builder.AddAttribute(135, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(136, "<i class=\"bi bi-gear\" b-o5rocka9zx></i> ");
                // Translated on each render like the other top-level labels, so a language change
                // re-labels this link too.
                __builder2.AddContent(137, "Preferences".Translate());
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            // These two closes end the nav element and the scrollable wrapper opened with sequence
            // numbers 16 and 12. Every OpenElement needs a matching CloseElement, or the frames
            // after it would nest in the wrong parent.
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
