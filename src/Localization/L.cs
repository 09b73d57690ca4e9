using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace EvsaZo.Localization
{
    /// <summary>
    /// Idioma de la interfaz. La fuente de verdad sigue siendo el español del código: La función T de abajo
    /// "traduce" ese texto al inglés buscándolo en un diccionario, y si no está (o estás en español)
    /// lo devuelve tal cual.
    ///
    /// El diccionario está partido en varios ficheros JSON (Localization/en/*.json) incrustados en el
    /// ejecutable como recursos, y se carga al inicializar el idioma (<see cref="Init"/>).
    /// </summary>
    public static class L
    {
        public const string Auto = "auto";
        public const string Spanish = "es";
        public const string English = "en";

        /// <summary>Idioma activo: "es" o "en", ya resuelto.</summary>
        public static string Language { get; private set; } = Spanish;

        public static bool IsEnglish => Language == English;

        /// <summary>
        /// Formato de fechas y números según el idioma activo.
        /// </summary>
        public static CultureInfo Culture => IsEnglish ? CultureInfo.GetCultureInfo("en-GB") : CultureInfo.GetCultureInfo("es-ES");

        /// <summary>
        /// Resuelve "auto" con el idioma de Windows: si es español, "es"; en cualquier otro caso, "en".
        /// </summary>
        public static string Resolve(string preference, CultureInfo? system = null)
        {
            // Explicit "es" or "en" wins; anything else, including "auto" or an unknown code,
            // falls to the system language.
            if (preference == Spanish || preference == English)
                return preference;

            // Only a Spanish UI culture gives Spanish; every other language resolves to English.
            return (system ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == Spanish ? Spanish : English;
        }

        /// <summary>
        /// Inicializa el idioma al arrancar la app.
        /// </summary>
        public static void Init(string preference)
        {
            // Language must be set before loading, since the choice to read the English
            // dictionaries depends on it.
            Language = Resolve(preference);
            // In Spanish mode the dictionary stays empty, so T returns its input untouched.
            _english = IsEnglish ? LoadEnglish() : new Dictionary<string, string>();
        }

        /// <summary>
        /// Lee del propio ensamblado todos los diccionarios ingleses incrustados y los junta en uno.
        /// </summary>
        public static Dictionary<string, string> LoadEnglish()
        {
            var dict = new Dictionary<string, string>();
            var asm = typeof(L).Assembly;
            // Picks every embedded resource under Localization.en ending in .json; none found
            // gives an empty dictionary.
            var partes = asm.GetManifestResourceNames().Where(n => n.Contains(".Localization.en.") && n.EndsWith(".json"));

            foreach (var recurso in partes)
            {
                // Null-forgiving is sound because the name came from the assembly's own resource
                // list.
                using var stream = asm.GetManifestResourceStream(recurso)!;
                // A resource deserializing to null is skipped; a later file overwrites duplicate
                // keys from earlier ones.
                foreach (var (spanish, english) in JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new())
                    dict[spanish] = english;
            }

            return dict;
        }

        /// <summary>
        /// Devuelve la traducción inglesa de un texto en español; si no la hay, el propio texto.
        /// </summary>
        public static string T(string spanish) => IsEnglish && _english.TryGetValue(spanish, out var en) ? en : spanish;

        /// <summary>
        /// Formato con huecos en el texto español ({0}, {1}...) y (en inglés) el formato inglés de esa clave.
        /// </summary>
        public static string F(string spanishFormat, params object[] args) =>
            string.Format(Culture, T(spanishFormat), args);

        /// <summary>
        /// Starts empty so T works before Init, returning the Spanish text.
        /// </summary>
        private static Dictionary<string, string> _english = new();
    }
}
