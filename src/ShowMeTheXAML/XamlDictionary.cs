/*
 * Declares a static class whose static constructor is empty and which has no other members.
 */
namespace ShowMeTheXAML
{
    public static class XamlDictionary
    {
        static XamlDictionary()
        {
        }
    }
}
