/*
 * Declares a class whose only method, Execute, is empty.
 */
namespace MAUI.Blazor.Components
{
    public class _Imports
    {
        protected void Execute()
        {

        }
    }
}
