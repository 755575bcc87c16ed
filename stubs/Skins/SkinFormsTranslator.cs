// Stand-in for the maker's namespace SkinFormsTranslator (skinned WinForms helpers, not here): the
// colour-grading curve controls name it in a using directive only and call none of its members.
namespace SkinFormsTranslator
{
    internal static class SkinFormsTranslatorNamespace { }
}
