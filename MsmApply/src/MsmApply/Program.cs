/*
 * Command-line front end that reads a job description from an XML file, runs one operation on each
 * listed merge module and writes the results back into the same file. The first argument picks the
 * mode: -extract unpacks each module's cabinet and records file sequences, -source extracts module
 * files, and -apply merges each module into the target .msi. LoadXmlMsmList runs first in every
 * mode, since all of them read the static document, module list and root attributes it fills. Exit
 * codes: 0 success or help, 1 unknown mode, 2 missing XML path, 3 invalid XML content.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;


namespace MsmApply
{
    class Program
    {
        /// <summary>
        /// Document loaded by LoadXmlMsmList and saved back by Main after a mode adds its result
        /// elements.
        /// </summary>
        private static XDocument doc = null;
        private static readonly List<string> Msms = new List<string>();
        /// <summary>
        /// extractPath, targetFeature and targetMsi come from the root attributes extractpath,
        /// feature and msi, and stay null when an attribute is absent.
        /// </summary>
        private static string extractPath = null;
        private static string targetFeature = null;
        private static string targetMsi = null;

        internal static int Main(string[] args)
        {
            // With no arguments the usage text is shown and the program waits for a key before
            // returning 0.
            if (args.Length == 0)
            {
                About();
                return 0;
            }

            // Mode names are compared after ToLower, so case does not matter; only args[0] and
            // args[1] are read.
            if (args[0].ToLower() == "-extract")
            {
                if (args.Length < 2)
                {
                    Console.WriteLine("Wrong Arguments");
                    About();
                    return 2;
                }

                var xmlFilePath = args[1];
                LoadXmlMsmList(xmlFilePath);
                // The extract path is checked before the module list, so an XML lacking both
                // reports the missing path.
                if (string.IsNullOrEmpty(extractPath))
                {
                    Console.WriteLine("Extract path is missing in XML");
                    return 3;
                }

                if (Msms.Count == 0 || doc == null || doc.Root == null)
                {
                    Console.WriteLine("Wrong XML file format");
                    return 3;
                }

                // Results are written into doc, and the XML file is then overwritten in place.
                ExtractCABAndWriteXmlFileSequences();
                doc.Save(xmlFilePath);

                return 0;
            }

            if (args[0].ToLower() == "-source")
            {
                if (args.Length < 2)
                {
                    Console.WriteLine("Wrong Arguments");
                    About();
                    return 2;
                }

                var xmlFilePath = args[1];
                LoadXmlMsmList(xmlFilePath);

                if (Msms.Count == 0 || doc == null || doc.Root == null)
                {
                    Console.WriteLine("Wrong XML file format");
                    return 3;
                }

                // The total count of extracted files is stored as the root's extracted attribute,
                // unlike the extracted element that -extract writes.
                var extracted = ExtractSource();
                doc.Root.SetAttributeValue("extracted", extracted);
                doc.Save(xmlFilePath);

                return 0;
            }

            if (args[0].ToLower() == "-apply")
            {
                if (args.Length < 2)
                {
                    Console.WriteLine("Wrong Arguments");
                    About();
                    return 2;
                }

                var xmlFilePath = args[1];
                LoadXmlMsmList(xmlFilePath);
                if (Msms.Count == 0 || doc == null || doc.Root == null)
                {
                    Console.WriteLine("Wrong XML file format");
                    return 3;
                }

                // Only the feature name is checked here; targetMsi is passed on as loaded.
                if (string.IsNullOrEmpty(targetFeature))
                {
                    Console.WriteLine("Feature name is missing in XML file");
                    return 3;
                }

                ApplyMsms();
                doc.Save(xmlFilePath);

                return 0;
            }

            {
                // Reached only when args[0] matches none of the three modes.
                Console.WriteLine("Wrong Arguments");
                return 1;
            }


        }

        private static void About()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\t -extract <path_to_xml_msm_list>");
            Console.WriteLine("\t -apply ...");
            Console.WriteLine("(c) Tordadex Ukraine, for usage in MSI-Generator only");
            Console.ReadKey();
        }

        /// <summary>
        /// Извлекает файлы каждого .msm в папку извлечения и записывает в XML модули, язык которых не удалось получить
        /// </summary>
        private static int ExtractSource()
        {
            // Any previous hasError element is replaced, so it lists only this run's failures.
            // Modules whose language cannot be read go there and are skipped; the others add their
            // file counts. Example: modules with 3 and 5 files plus one unreadable give 8 and one
            // hasError entry.
            if (doc.Root == null)
                return 0;

            var errorsElement = doc.Root.Element("hasError");
            if (errorsElement != null)
                errorsElement.Remove();

            errorsElement = new XElement("hasError");
            doc.Root.Add(errorsElement);

            var count = 0;
            foreach (var msm in Msms)
            {
                var language = MsmApply.GetMsmLanguage(msm);
                if (!language.HasValue)
                {
                    var moduleElement = new XElement("msm");
                    moduleElement.SetAttributeValue("msm", msm);
                    errorsElement.Add(moduleElement);
                    continue;
                }
                count += MsmApply.ExtractFiles(extractPath, msm, language.Value);
            }

            return count;
        }

        /// <summary>
        /// Вытаскивает файлы CAB в файле CAB и записивает CAB и последовательность в XML концигурации
        /// </summary>
        private static void ExtractCABAndWriteXmlFileSequences()
        {
            if (doc.Root == null)
                return;
            // Both result elements from an earlier run are removed and recreated empty before the
            // loop.
            var extractedElement = doc.Root.Element("extracted");
            if (extractedElement != null)
            {
                extractedElement.Remove();
            }
            var errorsElement = doc.Root.Element("hasError");
            if (errorsElement != null)
            {
                errorsElement.Remove();
            }
            extractedElement = new XElement("extracted");
            errorsElement = new XElement("hasError");
            doc.Root.Add(extractedElement);
            doc.Root.Add(errorsElement);

            foreach (var msm in Msms)
            {
                var moduleElement = new XElement("msm");
                // The language decides success: when it is null the module goes to hasError, even
                // if its File rows were already read.
                var language = MsmApply.GetMsmLanguageAndSequence(msm, out var fileSequences);
                if (language != null)
                {
                    // The return value is ignored; every module is unpacked into the same extract
                    // path, with later modules overwriting same-named files.
                    MsmApply.ExtractCAB(extractPath, msm);
                    moduleElement.SetAttributeValue("msm", msm);
                    foreach(var file in fileSequences)
                    {
                        // Each file entry records the File table key as id and its Sequence as
                        // seq, in ascending sequence order.
                        var fileElement = new XElement("file");
                        fileElement.SetAttributeValue("id", file.Key);
                        fileElement.SetAttributeValue("seq", file.Value);
                        moduleElement.Add(fileElement);
                    }

                    extractedElement.Add(moduleElement);
                    continue;
                }

                moduleElement.SetAttributeValue("msm", msm);
                errorsElement.Add(moduleElement);
            }
        }

        /// <summary>
        /// Производит мердж в файл по пути в файле XML
        /// </summary>
        private static void ApplyMsms()
        {
            // This mode uses an errs element, not the hasError of the other modes, and recreates
            // it on each run.
            var errorsElement = doc.Root.Element("errs");
            if (errorsElement != null)
            {
                errorsElement.Remove();
            }

            errorsElement = new XElement("errs");
            doc.Root.Add(errorsElement);
            foreach (var msm in Msms)
            {
                // Every module is merged into the same .msi under the same feature with TARGETDIR
                // as the directory, and no log is written. Only the CanNot results are recorded,
                // as err elements whose err attribute holds the result name and whose text is the
                // module path.
                var result = MsmApply.Apply(targetMsi, msm, targetFeature, "TARGETDIR");
                if (result == MsmApplyResult.Ok || result == MsmApplyResult.OkWithWarnings)
                    continue;

                var errorElement = new XElement("err");
                errorElement.SetAttributeValue("err", result.ToString());
                errorElement.Value = msm;
                errorsElement.Add(errorElement);
            }
        }

        /// <summary>
        /// Загружает XML элементы по файлу настроек для мерджирования
        /// </summary>
        /// <param name="xmlFilePath">Путь к файлу XML с описанием .msm, которые переданны как аргументы</param>
        private static void LoadXmlMsmList(string xmlFilePath)
        {
            // The module list is cleared before loading; XDocument.Load throws on a missing or
            // malformed file rather than returning null.
            Msms.Clear();
            doc = XDocument.Load(xmlFilePath);
            if (doc == null || doc.Root == null)
                return;
            var rootAttribute = doc.Root.Attribute("extractpath");
            if (rootAttribute != null)
            {
                extractPath = rootAttribute.Value;
            }

            rootAttribute = doc.Root.Attribute("feature");
            if (rootAttribute != null)
            {
                targetFeature = rootAttribute.Value;
            }

            rootAttribute = doc.Root.Attribute("msi");
            if (rootAttribute != null)
            {
                targetMsi = rootAttribute.Value;
            }

            // Module paths are the text of each msm child of the root's msms element; an absent
            // msms element leaves the list empty, which Main reports as a wrong format.
            var msmsElement = doc.Root.Element("msms");
            if (msmsElement != null)
            {
                foreach (var msmElement in msmsElement.Elements("msm"))
                {
                    Msms.Add(msmElement.Value);
                }
            }
        }
    }
}
