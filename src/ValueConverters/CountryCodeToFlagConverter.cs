/*
 * Turns a bound country code into a frozen flag bitmap loaded from the application's
 * Resources/Flags pack folder. ResolveFileName first reduces the input to a file name. A
 * two-letter code is looked up in AlphaToFlag, ignoring case. A numeric code, given as an int or
 * as a digit string, is first mapped to a two-letter code through NumericToAlpha. Input that can't
 * be resolved gets DefaultFlag. Convert then serves the bitmap from a static cache shared by all
 * instances, loads and caches it on first use, and falls back to the default flag when loading
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Obdavex.ValueConverters
{
    public class CountryCodeToFlagConverter : IValueConverter
    {
        /// <summary>
        /// Fallback file name for null, unknown or unloadable input. The catch block in Convert
        /// builds its URI from a literal naming the same file, so the constant and that literal
        /// must change together.
        /// </summary>
        private const string DefaultFlag = "flag_usa.png";

        /// <summary>
        /// Maps a two-letter code to a flag file name. The OrdinalIgnoreCase comparer lets "de",
        /// "De" and "DE" find the same entry. Keys must stay unique: a repeated key in this
        /// initializer makes Add throw when the type is first used.
        /// </summary>
        private static readonly Dictionary<string, string> AlphaToFlag = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "AF", "flag_afghanistan.png" },
            { "AL", "flag_albania.png" },
            { "DZ", "flag_algeria.png" },
            { "AD", "flag_andorra.png" },
            { "AO", "flag_angola.png" },
            { "AI", "flag_anguilla.png" },
            { "AQ", "flag_antarctica.png" },
            { "AG", "flag_antigua_and_barbuda.png" },
            { "AR", "flag_argentina.png" },
            { "AM", "flag_armenia.png" },
            { "AW", "flag_aruba.png" },
            { "AU", "flag_australia.png" },
            { "AT", "flag_austria.png" },
            { "AZ", "flag_azerbaijan.png" },
            { "BS", "flag_bahamas.png" },
            { "BH", "flag_bahrain.png" },
            { "BD", "flag_bangladesh.png" },
            { "BB", "flag_barbados.png" },
            { "BY", "flag_belarus.png" },
            { "BE", "flag_belgium.png" },
            { "BZ", "flag_belize.png" },
            { "BJ", "flag_benin.png" },
            { "BM", "flag_bermuda.png" },
            { "BT", "flag_bhutan.png" },
            { "BO", "flag_bolivia.png" },
            { "BA", "flag_bosnia.png" },
            { "BW", "flag_botswana.png" },
            { "BR", "flag_brazil.png" },
            { "VG", "flag_british_virgin_islands.png" },
            { "BN", "flag_brunei.png" },
            { "BG", "flag_bulgaria.png" },
            { "BF", "flag_burkina_faso.png" },
            { "BI", "flag_burundi.png" },
            { "KH", "flag_cambodia.png" },
            { "CM", "flag_cameroon.png" },
            { "CA", "flag_canada.png" },
            { "CV", "flag_cape_verde.png" },
            { "KY", "flag_cayman_islands.png" },
            { "CF", "flag_central_african_republic.png" },
            { "TD", "flag_chad.png" },
            { "CL", "flag_chile.png" },
            { "CN", "flag_china.png" },
            { "CX", "flag_chrismas_island.png" },
            { "CO", "flag_colombia.png" },
            { "KM", "flag_comoros.png" },
            { "CK", "flag_cook_islands.png" },
            { "CR", "flag_costa_rica.png" },
            { "CI", "flag_cote_divoire.png" },
            { "HR", "flag_croatia.png" },
            { "CU", "flag_cuba.png" },
            { "CY", "flag_cyprus.png" },
            { "CZ", "flag_czech_republic.png" },
            { "CD", "flag_democratic_republic_of_the_congo.png" },
            { "DK", "flag_denmark.png" },
            { "DJ", "flag_djibouti.png" },
            { "DM", "flag_dominica.png" },
            { "DO", "flag_dominican_republic.png" },
            { "EC", "flag_ecuador.png" },
            { "EG", "flag_egypt.png" },
            { "SV", "flag_el_salvador.png" },
            { "GQ", "flag_equatorial_guinea.png" },
            { "ER", "flag_eritrea.png" },
            { "EE", "flag_estonia.png" },
            { "ET", "flag_ethiopia.png" },
            { "FK", "flag_falkland_islands.png" },
            { "FO", "flag_faroe_islands.png" },
            { "FJ", "flag_fiji.png" },
            { "FI", "flag_finland.png" },
            { "FR", "flag_france.png" },
            { "PF", "flag_french_polynesia.png" },
            { "GA", "flag_gabon.png" },
            { "GM", "flag_gambia.png" },
            { "GE", "flag_georgia.png" },
            { "DE", "flag_germany.png" },
            { "GH", "flag_ghana.png" },
            { "GI", "flag_gibraltar.png" },
            { "GR", "flag_greece.png" },
            { "GL", "flag_greenland.png" },
            { "GD", "flag_grenada.png" },
            { "GT", "flag_guatemala.png" },
            { "GN", "flag_guinea.png" },
            { "GW", "flag_guinea_bissau.png" },
            { "GY", "flag_guyana.png" },
            { "GF", "flag_guyane.png" },
            { "HT", "flag_haiti.png" },
            { "HN", "flag_honduras.png" },
            { "HK", "flag_hong_kong.png" },
            { "HU", "flag_hungary.png" },
            { "IN", "flag_india.png" },
            { "ID", "flag_indonesia.png" },
            { "IR", "flag_iran.png" },
            { "IQ", "flag_iraq.png" },
            { "IE", "flag_ireland.png" },
            { "IM", "flag_isleof_man.png" },
            { "IL", "flag_israel.png" },
            { "IT", "flag_italy.png" },
            { "JM", "flag_jamaica.png" },
            { "JP", "flag_japan.png" },
            { "JO", "flag_jordan.png" },
            { "KZ", "flag_kazakhstan.png" },
            { "KE", "flag_kenya.png" },
            { "KI", "flag_kiribati.png" },
            { "XK", "flag_kosovo.png" },
            { "KW", "flag_kuwait.png" },
            { "KG", "flag_kyrgyzstan.png" },
            { "LA", "flag_laos.png" },
            { "LV", "flag_latvia.png" },
            { "LB", "flag_lebanon.png" },
            { "LS", "flag_lesotho.png" },
            { "LR", "flag_liberia.png" },
            { "LY", "flag_libya.png" },
            { "LI", "flag_liechtenstein.png" },
            { "LT", "flag_lithuania.png" },
            { "LU", "flag_luxembourg.png" },
            { "MO", "flag_macao.png" },
            { "MK", "flag_macedonia.png" },
            { "MG", "flag_madagascar.png" },
            { "MW", "flag_malawi.png" },
            { "MY", "flag_malaysia.png" },
            { "MV", "flag_maldives.png" },
            { "ML", "flag_mali.png" },
            { "MT", "flag_malta.png" },
            { "MH", "flag_marshall_islands.png" },
            { "MQ", "flag_martinique.png" },
            { "MR", "flag_mauritania.png" },
            { "MU", "flag_mauritius.png" },
            { "MX", "flag_mexico.png" },
            { "FM", "flag_micronesia.png" },
            { "MD", "flag_moldova.png" },
            { "MC", "flag_monaco.png" },
            { "MN", "flag_mongolia.png" },
            { "ME", "flag_of_montenegro.png" },
            { "MS", "flag_montserrat.png" },
            { "MA", "flag_morocco.png" },
            { "MZ", "flag_mozambique.png" },
            { "MM", "flag_myanmar.png" },
            { "NA", "flag_namibia.png" },
            { "NR", "flag_nauru.png" },
            { "NP", "flag_nepal.png" },
            { "NL", "flag_netherlands.png" },
            { "NC", "flag_new_caledonia.png" },
            { "NZ", "flag_new_zealand.png" },
            { "NI", "flag_nicaragua.png" },
            { "NE", "flag_niger.png" },
            { "NG", "flag_nigeria.png" },
            { "NU", "flag_niue.png" },
            { "KP", "flag_north_korea.png" },
            { "NO", "flag_norway.png" },
            { "OM", "flag_oman.png" },
            { "PK", "flag_pakistan.png" },
            { "PW", "flag_palau.png" },
            { "PA", "flag_panama.png" },
            { "PG", "flag_papua_new_guinea.png" },
            { "PY", "flag_paraguay.png" },
            { "PE", "flag_peru.png" },
            { "PH", "flag_philippines.png" },
            { "PN", "flag_pitcairn_islands.png" },
            { "PL", "flag_poland.png" },
            { "PT", "flag_portugal.png" },
            { "PR", "flag_puerto_rico.png" },
            { "QA", "flag_qatar.png" },
            { "CG", "flag_republic_of_the_congo.png" },
            { "RO", "flag_romania.png" },
            { "RU", "flag_russia.png" },
            { "RW", "flag_rwanda.png" },
            { "BL", "flag_saint_barthelemy.png" },
            { "SH", "flag_saint_helena.png" },
            { "KN", "flag_saint_kitts_and_nevis.png" },
            { "LC", "flag_saint_lucia.png" },
            { "PM", "flag_saint_pierre.png" },
            { "VC", "flag_saint_vicent_and_the_grenadines.png" },
            { "WS", "flag_samoa.png" },
            { "SM", "flag_san_marino.png" },
            { "ST", "flag_sao_tome_and_principe.png" },
            { "SA", "flag_saudi_arabia.png" },
            { "SN", "flag_senegal.png" },
            { "RS", "flag_serbia.png" },
            { "SC", "flag_seychelles.png" },
            { "SL", "flag_sierra_leone.png" },
            { "SG", "flag_singapore.png" },
            { "SK", "flag_slovakia.png" },
            { "SI", "flag_slovenia.png" },
            { "SB", "flag_soloman_islands.png" },
            { "SO", "flag_somalia.png" },
            { "ZA", "flag_south_africa.png" },
            { "KR", "flag_south_korea.png" },
            { "SS", "flag_south_sudan.png" },
            { "ES", "flag_spain.png" },
            { "LK", "flag_sri_lanka.png" },
            { "SD", "flag_sudan.png" },
            { "SR", "flag_suriname.png" },
            { "SZ", "flag_swaziland.png" },
            { "SE", "flag_sweden.png" },
            { "CH", "flag_switzerland.png" },
            { "SY", "flag_syria.png" },
            { "TW", "flag_taiwan.png" },
            { "TJ", "flag_tajikistan.png" },
            { "TZ", "flag_tanzania.png" },
            { "TH", "flag_thailand.png" },
            { "TL", "flag_timor_leste.png" },
            { "TG", "flag_togo.png" },
            { "TK", "flag_tokelau.png" },
            { "TO", "flag_tonga.png" },
            { "TT", "flag_trinidad_and_tobago.png" },
            { "TN", "flag_tunisia.png" },
            { "TR", "flag_turkey.png" },
            { "TM", "flag_turkmenistan.png" },
            { "TC", "flag_turks_and_caicos_islands.png" },
            { "TV", "flag_tuvalu.png" },
            { "AE", "flag_uae.png" },
            { "UG", "flag_uganda.png" },
            { "GB", "flag_uk.png" },
            { "UA", "flag_ukraine.png" },
            { "US", "flag_usa.png" },
            { "UY", "flag_uruguay.png" },
            { "VI", "flag_us_virgin_islands.png" },
            { "UZ", "flag_uzbekistan.png" },
            { "VU", "flag_vanuatu.png" },
            { "VA", "flag_vatican_city.png" },
            { "VE", "flag_venezuela.png" },
            { "VN", "flag_vietnam.png" },
            { "WF", "flag_wallis_and_futuna.png" },
            { "YE", "flag_yemen.png" },
            { "ZM", "flag_zambia.png" },
            { "ZW", "flag_zimbabuwe.png" }
        };

        /// <summary>
        /// Maps a numeric country code to a two-letter code and is read only by ResolveByNumeric.
        /// Each value here is looked up again in AlphaToFlag, so a two-letter value with no entry
        /// there still resolves to DefaultFlag. Entry order has no effect on lookups.
        /// </summary>
        private static readonly Dictionary<int, string> NumericToAlpha = new Dictionary<int, string>
        {
            { 4, "AF" },
            { 8, "AL" },
            { 12, "DZ" },
            { 32, "AR" },
            { 36, "AU" },
            { 40, "AT" },
            { 50, "BD" },
            { 56, "BE" },
            { 76, "BR" },
            { 100, "BG" },
            { 124, "CA" },
            { 152, "CL" },
            { 156, "CN" },
            { 170, "CO" },
            { 191, "HR" },
            { 196, "CY" },
            { 203, "CZ" },
            { 208, "DK" },
            { 218, "EC" },
            { 246, "FI" },
            { 250, "FR" },
            { 268, "GE" },
            { 276, "DE" },
            { 300, "GR" },
            { 344, "HK" },
            { 348, "HU" },
            { 352, "IS" },
            { 356, "IN" },
            { 360, "ID" },
            { 364, "IR" },
            { 368, "IQ" },
            { 372, "IE" },
            { 376, "IL" },
            { 380, "IT" },
            { 392, "JP" },
            { 400, "JO" },
            { 410, "KR" },
            { 414, "KW" },
            { 422, "LB" },
            { 428, "LV" },
            { 440, "LT" },
            { 442, "LU" },
            { 458, "MY" },
            { 484, "MX" },
            { 504, "MA" },
            { 524, "NP" },
            { 528, "NL" },
            { 554, "NZ" },
            { 566, "NG" },
            { 578, "NO" },
            { 586, "PK" },
            { 608, "PH" },
            { 616, "PL" },
            { 620, "PT" },
            { 634, "QA" },
            { 642, "RO" },
            { 643, "RU" },
            { 682, "SA" },
            { 688, "RS" },
            { 702, "SG" },
            { 703, "SK" },
            { 705, "SI" },
            { 710, "ZA" },
            { 724, "ES" },
            { 752, "SE" },
            { 756, "CH" },
            { 158, "TW" },
            { 764, "TH" },
            { 792, "TR" },
            { 784, "AE" },
            { 804, "UA" },
            { 818, "EG" },
            { 826, "GB" },
            { 840, "US" },
            { 858, "UY" },
            { 862, "VE" },
            { 704, "VN" }
        };

        /// <summary>
        /// Holds bitmaps keyed by resolved file name. The field is static, so every converter
        /// instance shares one set of images for as long as the type is loaded. Each bitmap is
        /// frozen before it is stored.
        /// </summary>
        private static readonly Dictionary<string, BitmapImage> _imageCache = new Dictionary<string, BitmapImage>();

        /// <summary>
        /// Always returns a BitmapImage, whatever targetType asks for; parameter and culture are
        /// not read.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ResolveFileName always returns a non-null name, so the cache lookup always has a
            // key. Repeated requests for the same flag get back the same bitmap object.
            string fileName = ResolveFileName(value);
            if (_imageCache.TryGetValue(fileName, out var cachedImage))
            {
                return cachedImage;
            }
            try
            {
                // Pack URI to a resource built into the application. For example, code "FR"
                // resolves to .../Resources/Flags/flag_france.png.
                string uriString = "pack://application:,,,/Resources/Flags/" + fileName;
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(uriString, UriKind.Absolute);
                // OnLoad makes EndInit read the whole image at once rather than on first render.
                // That way a load error surfaces inside this try, and the default flag can take
                // its place.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread. This lets one
                // cached instance be shared by every binding that shows this flag.
                bitmapImage.Freeze();
                _imageCache[fileName] = bitmapImage;
                return bitmapImage;
            }
            catch
            {
                // The failed file name is not added to the cache, so each later request for it
                // retries the load before falling back. The default bitmap is cached under
                // DefaultFlag and reused after its first load.
                if (_imageCache.TryGetValue(DefaultFlag, out var cachedDefault))
                {
                    return cachedDefault;
                }
                // Loaded at once and frozen, in the same steps as the normal path above.
                string defaultUriString = "pack://application:,,,/Resources/Flags/flag_usa.png";
                BitmapImage defaultImage = new BitmapImage();
                defaultImage.BeginInit();
                defaultImage.UriSource = new Uri(defaultUriString, UriKind.Absolute);
                defaultImage.CacheOption = BitmapCacheOption.OnLoad;
                defaultImage.EndInit();
                defaultImage.Freeze();
                _imageCache[DefaultFlag] = defaultImage;
                return defaultImage;
            }
        }

        /// <summary>
        /// Traces: " de " is trimmed to "DE" and found directly. "40" has two characters but no
        /// alpha entry, so int.TryParse turns it into 40, which gives "AT". The string "276" and
        /// the int 276 both reach "DE" through NumericToAlpha. "USA", an empty string, a long or
        /// any other type end at DefaultFlag.
        /// </summary>
        private static string ResolveFileName(object? value)
        {
            if (value == null)
            {
                return DefaultFlag;
            }
            if (value is string text)
            {
                string trimmed = text.Trim();
                // The length check keeps three-letter codes and longer names out of the alpha
                // lookup. A two-character string that misses it still gets the numeric attempt
                // below.
                if (trimmed.Length == 2 && AlphaToFlag.TryGetValue(trimmed, out var flagFile))
                {
                    return flagFile;
                }
                // int.TryParse here uses the current culture and allows surrounding whitespace and
                // a sign. A negative or unlisted number simply misses NumericToAlpha.
                if (int.TryParse(trimmed, out var code))
                {
                    return ResolveByNumeric(code);
                }
                return DefaultFlag;
            }
            // Only a boxed int takes this branch. Other numeric types such as short or long, and
            // enum values, fall through to the default.
            if (value is int numericCode)
            {
                return ResolveByNumeric(numericCode);
            }
            return DefaultFlag;
        }

        /// <summary>
        /// Both lookups must succeed: the number must be in NumericToAlpha, and the two-letter code
        /// it yields must have a file in AlphaToFlag. Otherwise the result is DefaultFlag. For
        /// example, 840 gives "US" and then flag_usa.png.
        /// </summary>
        private static string ResolveByNumeric(int code)
        {
            if (NumericToAlpha.TryGetValue(code, out var alpha) && AlphaToFlag.TryGetValue(alpha, out var flagFile))
            {
                return flagFile;
            }
            return DefaultFlag;
        }

        /// <summary>
        /// Converting back throws, so this converter suits one-way bindings only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
