/*
 * Parses a language file into a LanguageInfo. The stream holds seven header lines: abbreviation,
 * name, version, a Base64 flag image, translators, online version and a GUID. Sections follow,
 * each starting with two slashes and the section length. The first five sections fill the GUI,
 * function description, error, math book and tooltip string arrays in that order, and the version
 * picks the naming constant returned through NamingType.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Graphics;

namespace TalviMex.Manager
{
    public partial class LanguageInfo : System.IComparable
    {
        public static LanguageInfo LoadLanguage(Stream stream, string fileName, bool fullLoad, out Guid NamingType) {
            LanguageInfo langInfo = null;
            NamingType = Guid.Empty;

            // stringType counts the section headers seen. It starts at -1, so lines before the
            // first header match no branch and are ignored. i is the write index within the
            // current section.
            int stringType = -1, i = 0;
            if(stream != null) {
                using(StreamReader sr = new StreamReader(stream)) {
                    var abbr = sr.ReadLine();        
                    var name = sr.ReadLine();
                    var version = sr.ReadLine();
                    Bitmap flag = null;
                    {
                        byte[] bitmapBytes = System.Convert.FromBase64String(sr.ReadLine());
                        using (var mem = new MemoryStream()) {
                            mem.Write(bitmapBytes, 0, bitmapBytes.Length);
                            flag = BitmapUtility.StreamToBitmap(mem);
                        }
                    }
                    var translators = sr.ReadLine();
                    var versionOnline = sr.ReadLine();
                    langInfo = new LanguageInfo(abbr, name, flag, translators, versionOnline, fileName, new Guid(sr.ReadLine()));
                    // The whole version line is parsed as a number, and the digit at index 10 is
                    // added again times 100000000, so the version needs at least eleven
                    // characters. For example, 12345678901 gives 12345678901 + 100000000 =
                    // 12445678901.
                    long curVersion = System.Convert.ToInt64(version) +
                                     System.Convert.ToInt64(version[10].ToString()) * 100000000;

                    while (sr.Peek() >= 0) {
                        var buffStr = sr.ReadLine();
                        // A header such as //25 allocates a 25-element array for the next section
                        // and resets i. A sixth header allocates nothing and only advances the
                        // count.
                        if (buffStr.StartsWith("//")) {
                            stringType++;
                            if (stringType == 0) {
                                langInfo.StringsGUI = new string[System.Convert.ToInt16(buffStr.Remove(0, 2))];

                            } else if (stringType == 1) {
                                langInfo.StringsFunctionsDescription = new string[System.Convert.ToInt16(buffStr.Remove(0, 2))];

                            } else if (stringType == 2) {
                                langInfo.StringsErrors = new string[System.Convert.ToInt16(buffStr.Remove(0, 2))];

                            } else if (stringType == 3) {
                                langInfo.StringsMathBookContent = new string[System.Convert.ToInt16(buffStr.Remove(0, 2))];

                            } else if (stringType == 4) {
                                langInfo.StringsToolTip = new string[System.Convert.ToInt16(buffStr.Remove(0, 2))];
                            }
                            i = 0;
                            continue;
                        }

                        if (buffStr == "") continue;

                        // Lines are stored in order, and more lines than the header's count throw
                        // IndexOutOfRangeException. Reading stops at the first content line after
                        // a sixth header.
                        if (stringType == 0) {

                            langInfo.StringsGUI[i++] = buffStr;
                            continue;

                        } else if (stringType == 1) {

                            langInfo.StringsFunctionsDescription[i++] = buffStr;
                            continue;

                        } else if (stringType == 2) {

                            langInfo.StringsErrors[i++] = buffStr;
                            continue;

                        } else if (stringType == 3) {

                            langInfo.StringsMathBookContent[i++] = buffStr;
                            continue;

                        } else if (stringType == 4) {

                            langInfo.StringsToolTip[i++] = buffStr;
                            continue;

                        } else if (stringType == 5) break;
                    }
                    // A second character of 7 in curVersion gives namingWorld, and anything else
                    // gives namingEuro. In the example above it is 2, so namingEuro.
                    NamingType = curVersion.ToString()[1] == '7' ? GlobalProfile.namingWorld : GlobalProfile.namingEuro;
                }
            }
            // A null stream returns null and leaves NamingType as Guid.Empty.
            return langInfo;
        }
    }
}
