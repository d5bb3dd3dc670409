// Stand-in for the host program's localisation library (WELNEVEL.SystemEx.Localization), written
// from the plug-in's calls: translators over resource files, the property grid's attributes and
// the translated text as a binding source.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace WELNEVEL.SystemEx.Localization
{
    public interface ITranslationProvider
    {
        string Translate(string key, CultureInfo culture);
    }

    /// <summary>
    /// Reads texts from the resources of a type, through ResourceManager.
    /// </summary>
    public class ResxTranslationProvider : ITranslationProvider
    {
        private readonly ResourceManager _resourceManager;

        public ResxTranslationProvider(Type resourceType)
        {
            _resourceManager = new ResourceManager(resourceType);
        }

        public string Translate(string key, CultureInfo culture)
        {
            return _resourceManager.GetString(key, culture);
        }
    }

    /// <summary>
    /// A plug-in's translator; T is the plug-in's own subclass.
    /// </summary>
    public abstract class ATranslator<T> where T : ATranslator<T>, new()
    {
        public abstract string Resource { get; }

        public abstract ITranslationProvider Provider { get; }

        /// <summary>
        /// The text for the current UI culture, or the key itself where there is none.
        /// </summary>
        public static string Localise(string key)
        {
            return new T().Provider.Translate(key, CultureInfo.CurrentUICulture) ?? key;
        }
    }

    internal static class TranslatorLookup
    {
        /// <summary>
        /// Localise of the translator type given, for the classes that name it as a type.
        /// </summary>
        internal static string Localise(Type translatorType, string key)
        {
            MethodInfo localise = translatorType.GetMethod("Localise", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy, null, new[] { typeof(string) }, null);
            return (string)localise.Invoke(null, new object[] { key });
        }
    }

    public class LocalizedDisplayNameAttribute : DisplayNameAttribute
    {
        private readonly string _key;
        private readonly Type _translatorType;

        public LocalizedDisplayNameAttribute(string key, Type translatorType)
        {
            _key = key;
            _translatorType = translatorType;
        }

        public override string DisplayName
        {
            get { return TranslatorLookup.Localise(_translatorType, _key); }
        }
    }

    public class LocalizedDescriptionAttribute : DescriptionAttribute
    {
        private readonly string _key;
        private readonly Type _translatorType;

        public LocalizedDescriptionAttribute(string key, Type translatorType)
        {
            _key = key;
            _translatorType = translatorType;
        }

        public override string Description
        {
            get { return TranslatorLookup.Localise(_translatorType, _key); }
        }
    }
}

namespace WELNEVEL.SystemEx.Localization.XamlMarkupExtension
{
    /// <summary>
    /// A translated text as a binding source: bind to Value.
    /// </summary>
    public class TranslationData
    {
        private readonly string _key;
        private readonly Type _translatorType;

        public TranslationData(string key, Type translatorType)
        {
            _key = key;
            _translatorType = translatorType;
        }

        public string Value
        {
            get { return TranslatorLookup.Localise(_translatorType, _key); }
        }
    }
}
