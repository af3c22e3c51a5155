namespace BelroTor
{
    /// <summary>
    /// The program's translator: interface texts, product names, and the language chosen at
    /// start-up.
    /// </summary>
    public interface i18n
    {
        string CurrentLanguageLabel { get; }
        string GetString(string original);
        string GetProductString(string original);
        void SetStartupLanguage(string langKey);
    }
}

namespace Mapper
{
    public interface ICloneable<T>
    {
        T Clone();
    }
}
