/*
 * Looks up a localised string by name in the Squid language resources, then in the Goldfish ones,
 * and returns the name itself when neither yields a value.
 */
using System;
using System.Globalization;
using System.Resources;

using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Localisation
{
    public static class StringManager
    {
        public static string GetString(string name)
        {
            // Defaults to the culture held by the Squid Language class.
            return GetString(name, SolvoZo.Squid.Languages.Language.Culture);
        }

        public static string GetString(string name, CultureInfo culture)
        {
            string result = null;
            // Lookup errors such as a missing resource set are swallowed, so the search moves on
            // to the next source.
            try
            {
                result = SolvoZo.Squid.Languages.Language.ResourceManager.GetString(name, culture);
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (MissingManifestResourceException)
            {
            }

            // Goldfish resources are consulted only when Squid gave no value.
            if (result == null)
            {
                try
                {
                    result = SolvoZo.Goldfish.Languages.Language.ResourceManager.GetString(name, culture);
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
                catch (MissingManifestResourceException)
                {
                }
            }

            if (result != null)
            {
                return result;
            }
            else
            {
                // An unknown name such as "SaveButton" comes back as "SaveButton".
                return name;
            }
        }
    }
}
