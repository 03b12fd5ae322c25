/*
 * Merges Windows Installer merge modules (.msm) into an .msi database and extracts their files,
 * reading module data through the Installer automation object and doing merges through a
 * merge-engine object. Database reads go through OpenDb, which first makes sure mergemod.dll is
 * registered, then creates a fresh Installer kept in one static field; each public reader calls
 * CloseDb afterwards to release it. Merge-engine work follows the sequence CreateMergeObject,
 * open, act, close, DeleteMergeObject. Apply and ExtractCAB read the module language first,
 * because the engine's OpenModule needs it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using MsmMergeEngine;
using MsmMergeTypeLib;
using VALVINEX.Common.MessageBox;
using WindowsInstaller;
using ZetaLongPaths;
using Application = System.Windows.Forms.Application;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace MsmApply
{
    /// <summary>
    /// Outcome of Apply; the two Ok values both mean the merge ran, differing only in whether the
    /// merge engine reported errors.
    /// </summary>
    public enum MsmApplyResult
    {
        Ok,
        OkWithWarnings,
        CanNotCreateMergeInstance,
        CanNotGetMsmLanguage
    }

    /// <summary>
    /// One merge-engine error: the table it concerns and the database key strings the engine
    /// reported for it.
    /// </summary>
    public class MsmError
    {
        public string Table { get; set; }
        public string[] Keys { get; set; }
    }


    public static class MsmApply
    {
        /// <summary>
        /// Installer automation object shared by OpenDb and CloseDb; it is non-null only between
        /// those calls and is replaced on each OpenDb.
        /// </summary>
        private static Installer installerObject;

        /// <summary>
        /// Получить локаль указанного .msm модуля
        /// </summary>
        /// <param name="msm">Полный путь к .msm файлу</param>
        /// <returns>Языковой код</returns>
        public static short? GetMsmLanguage(string msm)
        {
            // The Database is used only inside GetMsmLanguage(Database), so the Installer is
            // released right after; a failed table read gives null, while a failure inside OpenDb
            // itself propagates to the caller.
            var res = GetMsmLanguage(OpenDb(msm));
            CloseDb();
            return res;
        }

        /// <summary>
        /// Получить локаль msm и список последовательности CAB-файлов в таблице File
        /// </summary>
        /// <param name="msm">Полный путь к MSM файлу</param>
        /// <param name="sequenceList">Список КЛЮЧ-ЗНАЧЕНИЕ: имя CAB-файла - последовательность</param>
        public static short? GetMsmLanguageAndSequence(string msm, out List<KeyValuePair<string, int>> sequenceList)
        {
            // Any failure, including OpenDb throwing, becomes a null language and a null list; the
            // finally block releases the Installer on both paths.
            try
            {
                var db = OpenDb(msm);
                sequenceList = new List<KeyValuePair<string, int>>();
                // Rows come back ordered by Sequence, and record fields are one-based, so field 1
                // is the File key and field 2 its sequence. Example: rows (b.dll, 2) and (a.dll,
                // 1) give [(a.dll, 1), (b.dll, 2)].
                var view = db.OpenView("SELECT `File`,`Sequence` FROM `File` ORDER BY `Sequence`");
                view.Execute();

                Record record;
                while ((record = view.Fetch()) != null)
                {
                    sequenceList.Add(new KeyValuePair<string, int>(record[1], record.get_IntegerData(2)));
                }

                view.Close();
                // The language is read from the same open database before finally closes it; if
                // only this read fails, the list stays filled but null is returned.
                return GetMsmLanguage(db);
            }
            catch
            {
                sequenceList = null;
                return null;
            }
            finally
            {
                CloseDb();
            }
        }

        /// <summary>
        /// Объединяет .msm и .msi с заданым именем фичи и идентификатором папки
        /// </summary>
        /// <param name="msi">Полный путь к msi в котором будет обьединение</param>
        /// <param name="msm">Полный путь к msm модуль</param>
        /// <param name="feature">Фича с которой происходит обьединение</param>
        /// <param name="directoryId">Идентификатор папки с файлом</param>
        /// <param name="log">Полный путь к файлу лога. Если значение NULL, то лог не создается</param>
        /// <returns>Ok - Успешный результат обьединения, OkWithWarnings - Успешный результат, но есть ошибки,
        /// CanNotCreateMergeInstance - Не удалось создать обьект обьединения, CanNotGetMsmLanguage - Не удалось получить язык MSM модуля</returns>
        public static MsmApplyResult Apply(string msi, string msm, string feature, string directoryId, string log = null)
        {
            // The language is read, and its Installer released, before the merge engine opens the
            // module, since OpenModule needs the language.
            var language = GetMsmLanguage(msm);
            if (!language.HasValue)
            {
                return MsmApplyResult.CanNotGetMsmLanguage;
            }

            var merge = CreateMergeObject(log);
            if (merge == null)
            {
                return MsmApplyResult.CanNotCreateMergeInstance;
            }

            // The target database is opened before the module; Merge then attaches the module to
            // the given feature, with directoryId as the redirect directory.
            merge.OpenDatabase(msi);
            merge.OpenModule(msm, language.Value);
            merge.Merge(feature, directoryId);
            var errors = new List<MsmError>();

            // Merge-engine collections are one-based, so the loops run from 1 to Count inclusive.
            // The collected errors only decide between Ok and OkWithWarnings.
            for (int i = 1; i <= merge.Errors.Count; i++)
            {
                var err = merge.Errors[i];
                var keys = new List<string>();
                for (int k = 1; k <= err.DatabaseKeys.Count; k++)
                {
                    keys.Add(err.DatabaseKeys[k]);
                }

                errors.Add(new MsmError
                {
                    Keys = keys.ToArray(),
                    Table = err.DatabaseTable
                });
            }

            merge.CloseModule();
            // CloseDatabase(true) commits the merged changes into the .msi; the module is closed
            // first and the engine released last, which also closes the log.
            merge.CloseDatabase(true);
            DeleteMergeObject(merge);
            return errors.Count == 0 ? MsmApplyResult.Ok : MsmApplyResult.OkWithWarnings;
        }

        /// <summary>
        /// Вытаскивает все который содержатся в переданном .msm
        /// </summary>
        /// <param name="extractFilesDirectory">Папка в которую будут вытянуты файлы</param>
        /// <param name="msm">Полный путь к msm файлу</param>
        /// <param name="lang">Локаль текущего .msm</param>
        /// <param name="log">Полный путь к лог файлу</param>
        /// <returns>Количество вытянутых файлов</returns>
        public static int ExtractFiles(string extractFilesDirectory, string msm, short lang, string log = null)
        {
            // No language lookup happens here, so lang must be the module's own language, as
            // Program obtains from GetMsmLanguage.
            var merge = CreateMergeObject(log);
            merge.OpenModule(msm, lang);
            IMsmStrings extractedPaths;
            // The true argument asks for long file names; the returned path list is not read, and
            // the count is taken from the module's file list instead.
            merge.ExtractFilesEx(extractFilesDirectory, true, out extractedPaths);
            var count = merge.ModuleFiles.Count;
            merge.CloseModule();
            DeleteMergeObject(merge);
            return count;
        }

        public static List<KeyValuePair<string,string>> ExtractCAB(string extractFilesDirectory, string msm, string log = null)
        {
            var result = new List<KeyValuePair<string, string>>();
            var merge = CreateMergeObject(log);
            var language = GetMsmLanguage(msm);
            // Null is returned when the module language cannot be read.
            if (null == language)
                return null;

            merge.OpenModule(msm, (short)language);
            if (!ZlpIOHelper.DirectoryExists(extractFilesDirectory))
            {
                ZlpIOHelper.CreateDirectory(extractFilesDirectory);
            }

            // The module's embedded cabinet is written to a fixed name inside the target folder
            // and deleted after unpacking, so repeated calls reuse the same temporary file.
            var cabpath = extractFilesDirectory + "\\MergeModuleExtractedCAB.cab";
            merge.ExtractCAB(cabpath);

            // Existing files named after each module file key are removed before unpacking.
            foreach (string file in merge.ModuleFiles)
            {
                string fileName = extractFilesDirectory + "\\" + file;
                if (ZlpIOHelper.FileExists(fileName))
                {
                    ZlpIOHelper.DeleteFile(fileName);
                }
            }
            // Unpacking uses the 7z.exe shipped under the application's Tools folder: x keeps
            // stored paths, -o sets the output folder and -y answers yes to prompts. WaitForExit
            // blocks until it finishes; its exit code is not checked.
            var cmdinfo =
                new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + "Tools\\7Zip\\x32\\7z.exe",
                    "x \"" + cabpath + "\" -o\"" + extractFilesDirectory + "\" -y");
            cmdinfo.CreateNoWindow = true;
            cmdinfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmdinfo.UseShellExecute = false;
            Process.Start(cmdinfo).WaitForExit();

            ZlpIOHelper.DeleteFile(cabpath);
            merge.CloseModule();
            DeleteMergeObject(merge);
            return result;
        }

        #region PRIVATE

        /// <summary>
        /// Creates the merge engine and opens its log only when a path is given; callers pair this
        /// with DeleteMergeObject.
        /// </summary>
        private static IMsmMerge2 CreateMergeObject(string log = null)
        {
            var merge = MsmMergeFactory.Create();
            if (log != null)
                merge.OpenLog(log);
            return merge;
        }

        /// <summary>
        /// Null is ignored; CloseLog is called even when no log was opened.
        /// </summary>
        private static void DeleteMergeObject(IMsmMerge2 merge)
        {
            if (merge == null)
                return;

            merge.CloseLog();
            MsmMergeFactory.Release(merge);
        }

        /// <summary>
        /// Проверяет, зарегистрированна ли mergemod.dll на компьютере
        /// </summary>
        /// <returns>true - зарегистрирована, false - не зарегистрирована</returns>
        private static bool IsMergeModRegistered()
        {
            // Only the presence of this type library key under HKEY_CLASSES_ROOT is checked; the
            // DLL file itself is not looked at.
            var reg =
                Registry.ClassesRoot.OpenSubKey("TypeLib\\{0ADDA82F-2C26-11D2-AD65-00A0C9AF11A6}");
            return reg != null;
        }

        /// <summary>
        /// Регистрирует mergemod.dll на компьютере
        /// </summary>
        /// <returns>true - регистрация успешна, false - регистрация не успешна</returns>
        private static bool RegisterMergeMod()
        {
            // mergemod.dll is copied from the application folder into the system folder and then
            // registered from there with regsvr32 /s.
            var systemFolder = Environment.GetFolderPath(Environment.SpecialFolder.System);
            if (!CopyMergeMod(systemFolder))
                return false;

            try
            {
                var process = new Process();
                var start = new ProcessStartInfo(systemFolder + "\\regsvr32.exe", systemFolder + "\\mergemod.dll /s");

                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.WorkingDirectory = systemFolder;
                process.StartInfo = start;
                // The process is started but not awaited, so true means regsvr32 was launched, not
                // that registration finished.
                process.Start();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool CopyMergeMod(string destinationFolder)
        {
            try
            {
                // Returns false when the DLL is not beside the application or the copy throws; an
                // existing copy in the destination is overwritten.
                var sourceFile = AppDomain.CurrentDomain.BaseDirectory + "\\mergemod.dll";
                if (!ZlpIOHelper.FileExists(sourceFile))
                {
                    return false;
                }

                ZlpIOHelper.CopyFile(sourceFile, destinationFolder + "\\mergemod.dll", true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Database OpenDb(string dbpath)
        {
            // Registration is checked before every database open; if it cannot be done, a message
            // box is shown and the application is asked to exit.
            if (!IsMergeModRegistered())
            {
                if (!RegisterMergeMod())
                {
                    ValvinexMessageBox.Show("Error!",
                        "Cannot register mergemod.dll. Please register it manualy. (regsvr32 mergemod.dll)",
                        ValvinexMessageBoxButtons.OK, ValvinexMessageBoxImage.Error);
                    Application.Exit();
                }
            }

            // An Installer still held in the field is released before a new one is created, so at
            // most one is kept.
            if (installerObject != null)
                CloseDb();
            installerObject = InstallerFactory.Create();
            if (installerObject == null)
                throw new NullReferenceException("Can not create Installer object");
            // The database is opened read-only; the merge itself goes through the merge engine,
            // not through this object.
            var db = installerObject.OpenDatabase(dbpath, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
            if (db == null)
                throw new NullReferenceException("Can not open database '" + dbpath + "'");
            return db;
        }

        private static void CloseDb()
        {
            // The field is cleared, so a later OpenDb does not release the same object again.
            InstallerFactory.Release(installerObject);
            installerObject = null;
        }

        /// <summary>
        /// Returns null on any failure, so callers need only a HasValue check; the thrown
        /// exceptions exist just to reach the catch.
        /// </summary>
        private static short? GetMsmLanguage(Database db)
        {
            try
            {
                // The value indexed by the table name is compared with msiEvaluateConditionTrue;
                // any other result is treated as a missing ModuleSignature table.
                if (db["ModuleSignature"] != MsiEvaluateCondition.msiEvaluateConditionTrue)
                {
                    throw new NullReferenceException("Database does not contain 'ModuleSignature' table");
                }

                var view = db.OpenView("SELECT `Language` FROM `ModuleSignature`");
                view.Execute();
                var signature = view.Fetch();
                if (signature == null)
                {
                    throw new NullReferenceException("No ModuleSignatureRecords in MSM");
                }
                view.Close();
                // Only the first row is read, and its Language field is narrowed to short; for
                // example 1033 stays 1033.
                return (short) signature.get_IntegerData(1);
            }
            catch
            {
                return null;
            }
        }

        #endregion
        
    }
}
