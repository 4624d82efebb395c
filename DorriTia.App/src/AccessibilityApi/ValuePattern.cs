/*
 * Holds the UI Automation property id for an element's value.
 */
namespace DorriTia.App.AccessibilityApi
{
    static class ValuePattern
    {
        internal const int ValueProperty = 30045;
    }
}
