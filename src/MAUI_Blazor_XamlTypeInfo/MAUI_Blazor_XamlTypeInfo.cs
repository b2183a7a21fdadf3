/*
 * Declares seven delegate signatures for creating objects, adding to collections or dictionaries,
 * building from strings, boxing, and getting or setting values.
 */
namespace MAUI.Blazor.MAUI_Blazor_XamlTypeInfo
{
    delegate object Activator();
    delegate void AddToCollection(object instance, object item);
    delegate void AddToDictionary(object instance, object key, object item);
    delegate object CreateFromStringMethod(string args);
    delegate object BoxInstanceMethod(object instance);
    delegate object Getter(object instance);
    delegate void Setter(object instance, object value);
}
