/*
 * Finds language dictionary files in a folder beside the assembly, swaps them into a WPF resource
 * dictionary at run time, and reads or rebuilds multi-language entries such as
 * "en-US:Save,de-DE:Speichern". The constructor builds the sorted language list once and sets the
 * current index to en-US. That index and the stored five-character code are shared state: every
 * lookup without an explicit language reads them, and SetLanguage rewrites them. SetLanguage keeps
 * en-US and the chosen file as two merged dictionaries so that missing keys fall back to English.
 * Translate searches those dictionaries from last to first, and the entry helpers pick a
 * language's text by its code prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Linq;


namespace dct
{
    public class LngDictionary
    {


        /// <summary>
        /// Pairs a language code with a dictionary read from its file, forming one cache slot for
        /// CheckIfTranslated.
        /// </summary>
        public class ResourcesType
        {
            public string name;
            public ResourceDictionary resource;
        }

        /// <summary>
        /// Holds the last code passed to SetLanguage, even when that code had no file and en-US was
        /// loaded instead; ConvertTranslationToUserName and the parameterless SetLanguage read it.
        /// </summary>
        public string inFiveCHarLanguage ="";
        /// <summary>
        /// Index into languageList of the current language; it is -1 when no en-US file exists and
        /// nothing else matched, and every lookup that indexes languageList with it needs a valid
        /// index.
        /// </summary>
        private int language;
        /// <summary>
        /// Grows by one entry for each language file that CheckIfTranslated reads for the first
        /// time and is never cleared, so later edits to a file on disk are not seen by this
        /// instance.
        /// </summary>
        private List<ResourcesType> resourcesList = new List<ResourcesType>();

        /// <summary>
        /// Sorted by native name; this order decides the output order of AddPrefixToTranslations,
        /// AddSuffixToTranslations and CreateNameUserForAvaialableTranslations.
        /// </summary>
        List<LangType> languageList;


        /// <summary>
        /// The caller's resource dictionary; SetLanguage replaces or appends entries in its
        /// MergedDictionaries and Translate searches them.
        /// </summary>
        private ResourceDictionary Resources;

        public LngDictionary(ResourceDictionary Resources)
        {
            this.Resources = Resources;
            // Also sets the current language to en-US as a side effect, so the object can be used
            // before any SetLanguage call.
            languageList = GetLanguageListFromFiles();
        }

        public string ExcludeTranslation(string translations, string defaultString, int language)
        {
            return ExcludeTranslation(translations, ",", defaultString, language);
        }
        public string ExcludeTranslation(string translations, string defaultString)
        {
            return ExcludeTranslation(translations, ",", defaultString, language);
        }

        public string ExcludeTranslation(string translations, string separator, string defaultString)
        {
            return ExcludeTranslation(translations, separator, defaultString, language);
        }
        /// <summary>
        /// Text is picked in this order: temp entry, the given language, en-US, en-GB, then
        /// defaultString. For example, "en-US:Save,de-DE:Speichern" with language pointing at de-DE
        /// gives "Speichern", while adding "temp:Keep" makes it return "Keep".
        /// </summary>
        public string ExcludeTranslation(string translations, string separator, string defaultString, int language)
        {
            if (!string.IsNullOrWhiteSpace(translations))
            {
                // Without a separator the text is one part; appending the separator only adds a
                // trailing empty part that matches no prefix.
                if (!translations.Contains(separator)) translations += separator;
                // Each character of separator is its own split point, so a multi-character
                // separator splits on any of its characters, not on the whole string.
                char[] sepArray = separator.ToArray();

                string[] parts = translations.Split(sepArray);

                string en_GB = "";
                string en_US = "";
                string temp = "";
                string choosed = "";


                foreach (string txt in parts)
                {
                    if (txt.StartsWith("en-GB"))
                        en_GB = txt.Remove(0, "en-GB".Length + 1);

                    if (txt.StartsWith("en-US"))
                        en_US = txt.Remove(0, "en-US".Length + 1);

                    if (txt.StartsWith("temp"))
                        temp = txt.Remove(0, "temp".Length + 1);

                    // Matching is by prefix only, so when the chosen code is en-US or en-GB both
                    // this branch and the fixed one fill; a later part with the same prefix
                    // overwrites an earlier one.
                    if (txt.StartsWith(languageList[language].shortCut))
                        choosed = txt.Remove(0, languageList[language].shortCut.Length + 1);

                }
                // Blank texts count as missing here, so a "temp:" with nothing after it does not
                // hide the real translation.
                if (!string.IsNullOrWhiteSpace(temp)) return temp;
                if (!string.IsNullOrWhiteSpace(choosed)) return choosed;
                if (!string.IsNullOrWhiteSpace(en_US)) return en_US;
                if (!string.IsNullOrWhiteSpace(en_GB)) return en_GB;
            }
            return defaultString;
        }

        public string ExcludeTranslationWithoutTemp(string translations, string defaultString)
        {
            return ExcludeTranslationWithoutTemp(translations, ",", defaultString, language);
        }

        /// <summary>
        /// Ignores temp and returns the first part with the chosen code at once; otherwise it
        /// returns the text of the last en-GB or en-US part seen, and otherwise defaultString.
        /// </summary>
        public string ExcludeTranslationWithoutTemp(string translations, string separator, string defaultString, int language)
        {
            if (!string.IsNullOrWhiteSpace(translations))
            {
                if (!translations.Contains(separator)) translations += separator;
                char[] sepArray = separator.ToArray();

                string[] parts = translations.Split(sepArray);

                string en_US = "";


                foreach (string txt in parts)
                {
                    if (txt.StartsWith("en-GB"))
                        en_US = txt.Remove(0, "en-GB".Length + 1);

                    if (txt.StartsWith("en-US"))
                        en_US = txt.Remove(0, "en-US".Length + 1);

                    if (txt.StartsWith(languageList[language].shortCut))
                        return txt.Remove(0, languageList[language].shortCut.Length + 1);

                }

                // Unlike ExcludeTranslation, this tests for empty only, so a whitespace-only
                // English text is returned.
                if (en_US != "") return en_US;
               

            }
            return defaultString;
        }

        public string ExcludeTranslationTemp(string translations)
        {
            return ExcludeTranslationTemp(translations, ",");
        }
        /// <summary>
        /// Returns only the temp text, the last one if several parts start with "temp", or an empty
        /// string when there is none.
        /// </summary>
        public string ExcludeTranslationTemp(string translations, string separator)
        {
            string temp = "";


            if (!string.IsNullOrWhiteSpace(translations))
            {
                if (!translations.Contains(separator)) translations += separator;

                char[] sepArray = separator.ToArray();

                string[] parts = translations.Split(sepArray);
                foreach (string txt in parts)
                {

                    if (txt.StartsWith("temp"))
                        temp = txt.Remove(0, "temp".Length + 1);
                }

            }
            return temp;
        }
        public string ShowTranslation(string translations, string defaultString)
        {
            return ShowTranslation(translations, ",", defaultString, language);
        }
        public string ShowTranslation(string translations, string defaultString, int language)
        {
            return ShowTranslation(translations, ",", defaultString, language);
        }
        

        /// <summary>
        /// Exact lookup with no fallback to English or temp: the first part starting with the
        /// language's code wins, and defaultString covers every miss, which lets callers detect a
        /// missing language by passing an empty default.
        /// </summary>
        public string ShowTranslation(string translations, string separator, string defaultString, int language)
        {
            if (!string.IsNullOrWhiteSpace(translations))
            {
                if (!translations.Contains(separator)) translations += separator;

                char[] sepArray = separator.ToArray();

                string[] parts = translations.Split(sepArray);
                foreach (string txt in parts)
                {

                    if (txt.StartsWith(languageList[language].shortCut))
                    {
                        return txt.Remove(0, languageList[language].shortCut.Length + 1);
                    }
                }
            }
            return defaultString;
        }
     
        /// <summary>
        /// Runs only from the constructor; it returns a new list but also writes inFiveCHarLanguage
        /// and language.
        /// </summary>
        private List<LangType> GetLanguageListFromFiles()
        {

            List<LangType> languageList = new List<LangType>();

            // The folder is resolved relative to the executing assembly's file, not the working
            // directory.
            string exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string dictFiles = Path.Combine(exeLocation, "dictionary");

            if (Directory.Exists(dictFiles))
            {
                string[] files = Directory.GetFiles(dictFiles);
                foreach (string file in files)
                {
                    // The comparison is case-sensitive, so a file ending in ".XAML" is skipped.
                    if (Path.GetExtension(file) == ".xaml")
                    {
                        // The file name without its extension becomes the code used in entries;
                        // for example, "de-DE.xaml" gives "de-DE".
                        string filename = Path.GetFileNameWithoutExtension(file);



                        string nativeName = "";

                        if (CheckIfCultureInfoInstalled(filename, out nativeName))
                            languageList.Add(new LangType { name = nativeName, shortCut = filename });
                    }
                }
                // Sorting changes the indices, so the en-US index is looked up only afterwards.
                languageList.Sort((LangType lang1, LangType lang2) => lang1.name.CompareTo(lang2.name));

                inFiveCHarLanguage = "en-US";
                // If the folder is missing, this line is not reached: language keeps its default
                // of zero and inFiveCHarLanguage stays empty.
                language = languageList.FindIndex(x => x.shortCut == inFiveCHarLanguage);
            }
            return languageList;
        }

        /// <summary>
        /// Finds a display name for a file code. It returns true on both paths, so every .xaml file
        /// gets a list entry, and the out value is either a native name or the code itself.
        /// </summary>
        private bool CheckIfCultureInfoInstalled(string inFiveCharLang, out string nativeName)
        {

            nativeName = "";


            CultureInfo[] allCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            foreach (CultureInfo culture in allCultures)
            {
                // CreateSpecificCulture maps a neutral culture to a specific one, so the first
                // culture in enumeration order whose specific name equals the code supplies the
                // native name, which may be the neutral culture's name.
                string test1 = CultureInfo.CreateSpecificCulture(culture.Name).Name;

                if (test1 == inFiveCharLang)
                {
                    nativeName = culture.NativeName;
                    return true;
                }
            }
            //Use in5CharLangName if is not in the list
            nativeName = inFiveCharLang;
            return true;
        }
        /// <summary>
        /// Returns the name of the first culture with that LCID in enumeration order, or an empty
        /// string when none matches.
        /// </summary>
        public static string ConvertLCIDtoFiveCharName(int lcid)
        {

            CultureInfo[] allCultures = CultureInfo.GetCultures(CultureTypes.AllCultures);

            foreach (CultureInfo culture in allCultures)
            {
                if (culture.LCID == lcid)
                    return culture.Name;

            }
            return "";
        }

        public List<LangType> GetLanguageList()
        {
            return languageList;
        }
        public int GetLanguage()
        {
            return language;
        }


        public ResourceDictionary SetLanguage()
        {
            return SetLanguage(inFiveCHarLanguage);

        }


        /// <summary>
        /// Retries up to 50 times with 100 ms pauses, blocking the calling thread for up to about
        /// five seconds, and returns the caller's dictionary unchanged if every try failed.
        /// </summary>
        public ResourceDictionary SetLanguage(string inFiveCharLang)
        {
            bool done;
            ResourceDictionary resDic = null;

            for (int i = 0; i < 50; i++)
            {
                resDic  = SetLanguage(inFiveCharLang, out done);
                if (done)
                {
                    return resDic;
                }
                System.Threading.Thread.Sleep(100);
            }
            return Resources;
        }

        /// <summary>
        /// Loads en-US and the chosen file and places them as two merged dictionaries, en-US first.
        /// WPF resolves a key from the last merged dictionary that holds it, so keys missing from
        /// the chosen file fall back to English.
        /// </summary>
        public ResourceDictionary SetLanguage(string inFiveCharLang, out bool done)
        {
            try
            {
               
                // Stored before the fallback below, so the field keeps the requested code even
                // when en-US is loaded.
                inFiveCHarLanguage = inFiveCharLang;

                char[] sepArray = ";".ToArray();
                language = -1;

                string exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                language = languageList.FindIndex(x => x.shortCut == inFiveCharLang);
                if (language == -1)
                {
                    inFiveCharLang = "en-US";
                    // The file path then uses en-US, so the chosen and default dictionaries come
                    // from the same file.
                    language = languageList.FindIndex(x => x.shortCut == "en-US"); //If not in the list with have en-US file to load
                }

                //Load sellected language path
                string filePath = Path.Combine(exeLocation, "dictionary", inFiveCharLang + ".xaml");


                ResourceDictionary resSelDict = new ResourceDictionary();
                // Setting Source reads the file at once; a missing or invalid file throws here,
                // and the catch turns that into done = false.
                resSelDict.Source = new System.Uri(filePath);


                //Load default lang path
                string filePathDefault = Path.Combine(exeLocation, "dictionary", "en-US.xaml");


                ResourceDictionary resDefaultDict = new ResourceDictionary();
                resDefaultDict.Source = new System.Uri(filePathDefault);


                int resDictionaryIndex = -1;
                bool ready = false;
                bool replaced = false;
                //Scan loaded dictionaries to find the "ResourceDictionaryName" ones
                for (int inc = 0; inc < Resources.MergedDictionaries.Count; inc++)
                {
                    ResourceDictionary rdc = Resources.MergedDictionaries[inc];

                    // Only dictionaries that contain the key "ResourceDictionaryName" are treated
                    // as language slots; other merged dictionaries keep their place.
                    if (rdc.Contains("ResourceDictionaryName"))
                    {
                        resDictionaryIndex = inc;

                        //first replace needs to be with default -en-US then (if not it gives some marginal/temporary layout errors!)
                        if (!replaced)
                        {
                            // The first slot gets en-US and the second slot gets the chosen file.
                            // After a first call on an empty list, both are appended at 0 and 1,
                            // and later calls replace those two slots in place, so the list does
                            // not grow; the break leaves any later slots unchanged.
                            Resources.MergedDictionaries[resDictionaryIndex] = resDefaultDict;
                            replaced = true;
                        }
                        else
                        {
                            //and second replacement (if en-Us lang then it gets new one with no en-US dictionary error)
                            if (!ready)
                            {
                                Resources.MergedDictionaries[resDictionaryIndex] = resSelDict;
                                ready = true;
                                break;
                            }
                        }
                    }
                }
                //Should be first when this configurator were loaded but here, for extereme checking, adding it if not right
                if (!replaced) Resources.MergedDictionaries.Add(resDefaultDict);
                // When fewer than two slots were found, the missing dictionaries are appended at
                // the end, which still puts the chosen one after en-US.
                if (!ready) Resources.MergedDictionaries.Add(resSelDict);
         
                done = true;

                return Resources;
            }
            catch
            {
                done = false;
                return null;
            }
        }

        /// <summary>
        /// Returns the value for a key from the merged dictionaries, then from en-US.xaml on disk,
        /// and otherwise the key itself; null and empty keys get fixed English messages instead.
        /// </summary>
        public string Translate(string toTranslate)
        {
            if (toTranslate == null)
                return "Cannot translate null string";

            if (toTranslate == "")
                return "Cannot translate empty string";


            // Searching from the end matches WPF's precedence, so the chosen language's value wins
            // over en-US.
            for (int inc = Resources.MergedDictionaries .Count - 1; inc >=0 ; inc--)
            {
                ResourceDictionary rdc = Resources.MergedDictionaries[inc];
                if (rdc.Contains(toTranslate))
                {
                   return  rdc[toTranslate].ToString(); 
                }
            }

            try
            {
              
                string exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
             

                //Load default lang path
                string filePath = Path.Combine(exeLocation, "dictionary", "en-US.xaml");
                // This reread from disk on each call covers keys when no language dictionary is
                // merged yet, for example before SetLanguage has run.
                if (File.Exists(filePath))
                {
                    ResourceDictionary dictionary;
                    using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        // A file that does not load as a ResourceDictionary ends in the empty catch,
                        // so the key itself is returned.
                        dictionary = XamlReader.Load(fs) as ResourceDictionary;
                        fs.Close();
                    }

                    if (dictionary.Contains(toTranslate))
                        return dictionary[toTranslate].ToString();

                }
            }
            catch
            {
            }
           



            return toTranslate;
        }

        /// <summary>
        /// Upper-casing follows the current culture's rules, and the fixed messages for null or
        /// empty input are upper-cased too.
        /// </summary>
        public string TranslateToUpper(string toTranslate)
        {
            string txt = Translate(toTranslate);

             return txt.ToUpper();
        }


        /// <summary>
        /// Looks up a key in one language's file and caches the dictionary in resourcesList on the
        /// first read; a missing file is not cached and is checked again on the next call. Returns
        /// false for null, empty or unknown keys and on any read error.
        /// </summary>
        public bool CheckIfTranslated(string toTranslate, string lng,  out string translation)
        {
            translation = "";


            if (toTranslate == null)
                return false;

            if (toTranslate == "")
                return false;


            try
            {

                string exeLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

              

                int resourceIndex = -1;
                // The cache key is the code exactly as given, so "de-DE" and "de-de" are cached
                // separately.
                resourceIndex = resourcesList.FindIndex(x => x.name == lng);

                if (resourceIndex != -1)
                {
                   
                    if (resourcesList[resourceIndex].resource.Contains(toTranslate))
                    {
                        translation = resourcesList[resourceIndex].resource[toTranslate].ToString();
                        return true;
                    }
                }
                else
                {

                    //Load default lang path
                    string filePath = Path.Combine(exeLocation, "dictionary", lng + ".xaml");
                    if (File.Exists(filePath))
                    {
                        ResourceDictionary dictionary;
                        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                        {
                            dictionary = XamlReader.Load(fs) as ResourceDictionary;
                            fs.Close();
                        }

                        ResourcesType resobject = new ResourcesType();
                        resobject.name = lng;
                        resobject.resource = dictionary;
                        resourcesList.Add(resobject);



                        if (dictionary.Contains(toTranslate))
                        {
                            translation = dictionary[toTranslate].ToString();
                            return true;
                        }

                    }


                }
            }
            catch
            {
            }


            return false;
        }
        /// <summary>
        /// Rebuilds an entry with prefix before each language's text, in languageList order and
        /// only for languages with non-blank text; temp parts and codes without a file are dropped.
        /// For example, "en-US:Save" with prefix "* " gives "en-US:* Save,".
        /// </summary>
        public string AddPrefixToTranslations(string translations, string prefix)
        {
            string separator = ",";


            if (!string.IsNullOrWhiteSpace(translations))
            {
               
                string outText = "";

                for (int k = 0; k < languageList.Count; k++)
                {
                    string txt = ShowTranslation(translations, separator, "", k);
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        outText += languageList[k].shortCut + ":" + prefix + txt + separator;
                    }

                }
                return outText;

            }
            else return "";
        }
        /// <summary>
        /// Same rebuild as AddPrefixToTranslations with the suffix placed after each text; for
        /// example, "en-US:Save" with suffix "..." gives "en-US:Save...,".
        /// </summary>
        public string AddSuffixToTranslations(string translations, string suffix)
        {
            string separator = ",";


            if (!string.IsNullOrWhiteSpace(translations))
            {

                string outText = "";

                for (int k = 0; k < languageList.Count; k++)
                {
                    string txt = ShowTranslation(translations, separator, "", k);
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        outText += languageList[k].shortCut + ":" + txt + suffix + separator;
                    }

                }
                return outText;

            }
            else return "";
        }


        /// <summary>
        /// Wraps a word as an entry for the stored current code; for example, "Haus" with current
        /// "de-DE" gives "de-DE:Haus,".
        /// </summary>
        public string ConvertTranslationToUserName(string wordToConvert)
        {
            string separator = ",";

            return inFiveCHarLanguage + ":" + wordToConvert + separator;
        }


        /// <summary>
        /// Builds an entry from every language file that defines keyWord. en-US falls back to the
        /// key itself, so the result holds at least an English part whenever an en-US file is
        /// listed.
        /// </summary>
        public string CreateNameUserForAvaialableTranslations(string keyWord)
        {
            string separator = ",";
            string newTranslations = "";

            foreach (var item in languageList)
            {



                string translation = "";

                if (CheckIfTranslated(keyWord, item.shortCut, out translation))
                {
                    newTranslations += item.shortCut + ":" + translation + separator;
                }
                else
                {
                    if (item.shortCut == "en-US")
                    {
                        newTranslations += item.shortCut + ":" + keyWord + separator;
                    }
                }
            }
            return newTranslations;
        }

        /// <summary>
        /// Sets the temp part. An empty input gives "temp:" plus the text and a comma, and an input
        /// without "temp" gets the part appended, so that input is expected to end with a comma;
        /// otherwise the first part starting with "temp" is replaced.
        /// </summary>
        public string AddOrUpdateTemporaryTranslation(string translations, string newTempTranslation)
        {
            if (string.IsNullOrWhiteSpace(translations))
            {
                return "temp:" + newTempTranslation + ",";
            }
            else
            {
                // This tests the whole string, so "temp" inside some text also leads here; if no
                // part starts with it, the input is returned unchanged.
                if (translations.Contains("temp"))
                {

                    char[] sepArray = ",".ToArray();

                    string[] parts = translations.Split(sepArray);

                    for (int k = 0; k < parts.Length; k++)
                        if (parts[k].Length > 4)
                        {
                            if (parts[k].StartsWith("temp"))
                            {
                                parts[k] = "temp:" + newTempTranslation;

                                string outString = "";

                                foreach (var item in parts.Take(parts[parts.Length - 1] == "" ? parts.Length - 1 : parts.Length))
                                    outString += item + ",";

                                return outString;
                            }
                        }
                    return translations;
                }
                else return translations + "temp:" + newTempTranslation + ",";

            }

        }
    }
}
