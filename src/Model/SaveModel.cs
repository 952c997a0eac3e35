/*
 * Persists application state under a per-user data folder. The whole SaveModel and the
 * AccountManager are written with BinaryFormatter, start.ini supplies a single startup value, and
 * each mail body is stored as a text file named by its Guid inside an account's store folder.
 * Loads fall back to fresh empty objects when the file is missing, empty or unreadable.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using EmailClient.ViewModel;

namespace EmailClient.Model
{
    [Serializable]
    public class SaveModel
    {
        public static string BaseDir;
        static  SaveModel()
        {
            // Runs once before the type is first used, so every path below is relative to a folder
            // under the user's roaming application data, created here if absent.
            BaseDir = string.Format("{0}\\FreeEmailClient\\Data0", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            if (!Directory.Exists(BaseDir))
            {
                Directory.CreateDirectory(BaseDir);
            }              
        }


        /// <summary>
        /// These two properties are the serialized content; the ClientModel's IMAP connection is
        /// not serialized with them.
        /// </summary>
        public ObservableCollection<FolderViewModel> Folders { get; set; }
        public ClientModel ClientModel { get; set; }

        public SaveModel()
        {
            Folders = new ObservableCollection<FolderViewModel>();
        }

        public static string GetParameter()
        {
            string path = Path.Combine(BaseDir, "start.ini");
            string value=null;

            if(File.Exists(path))
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    // Only the first line is read; a missing or empty file gives null.
                    value = sr.ReadLine();
                }
            }
            return value;
        }

        public static void Save(SaveModel savemodel,string filename)
        {
            BinaryFormatter formater = new BinaryFormatter();
            
            // File.Create overwrites any earlier save of the same name.
            using (Stream saveFile = File.Create(
                              Path.Combine(BaseDir, filename)))
            {

                formater.Serialize(saveFile, savemodel);
            }

        }

        public static SaveModel Load(string filename)
        {
            FileInfo fileinfo = new FileInfo(Path.Combine(BaseDir,filename));
            if (fileinfo.Exists && fileinfo.Length>0)
            {
                BinaryFormatter formater = new BinaryFormatter();
               
                try
                {
                    using (Stream openfile = fileinfo.OpenRead())
                    { 
                        // Any exception while reading or deserializing returns an empty SaveModel,
                        // so callers never see a load error.
                        return  (SaveModel)formater.Deserialize(openfile);
                    }
                }
                catch(Exception)
                {
                    return new SaveModel();
                }

            }
            return new SaveModel();
        }

        public static bool IsHaveMailContent(Guid uid,string storefolder)
        {
            var dirPath = Path.Combine(BaseDir,storefolder);
            // The file name is the Guid in its default hyphenated form plus .txt, e.g.
            // 0f8fad5b-d9cb-469f-a165-70867728950e.txt.
            var path = Path.Combine(dirPath, string.Format("{0}.txt", uid.ToString()));

            if (File.Exists(path))
            {
                return true;
            }

            return false;
        }

        public static void SaveMailContent(Guid uid,string storefolder,string content)
        {
            var dirPath = Path.Combine(BaseDir, storefolder);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            var path = Path.Combine(dirPath, string.Format("{0}.txt", uid.ToString()));

                // Overwrites any earlier content for the same Guid.
                using (StreamWriter sw = new StreamWriter(path, false))
                {
                    sw.Write(content);
                    sw.Close();
                }

        }

        public static string GetMailContent(Guid uid,string storefolder)
        {
            var dirPath = Path.Combine(BaseDir, storefolder);
            var path = Path.Combine(dirPath, string.Format("{0}.txt", uid.ToString()));

            string content = null;

            // Throws if the file does not exist; SearchModel checks IsHaveMailContent before
            // calling this.
            using (StreamReader sr = new StreamReader(path))
            {
                content = sr.ReadToEnd();
                sr.Close();
            }

            return content;
        }

        public static void DeleteMailContent(Guid uid, string storefolder)
        {
            var dirPath = Path.Combine(BaseDir, storefolder);
            var path = Path.Combine(dirPath, string.Format("{0}.txt", uid.ToString()));

            // Failures while deleting are swallowed, so a leftover file is not reported.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }        
            }
            catch
            {
            }
        }

        public static void SaveAccountManager(AccountManager manager)
        {
          
            BinaryFormatter formater = new BinaryFormatter();

            // Written to the fixed name mgr.bin in BaseDir, replacing the earlier file.
            using (Stream file = File.Create(
                              Path.Combine(BaseDir, "mgr.bin")))
            {

                formater.Serialize(file, manager);
            }
        }

        public static AccountManager LoadAccountManager()
        {
            // Same fallback as Load: a missing, empty or unreadable mgr.bin yields a new
            // AccountManager.
            FileInfo fileinfo = new FileInfo(Path.Combine(BaseDir, "mgr.bin"));
            if (fileinfo.Exists && fileinfo.Length > 0)
            {
                BinaryFormatter formater = new BinaryFormatter();
                try
                {
                    using (Stream file = fileinfo.OpenRead())
                    {
                        return (AccountManager)formater.Deserialize(file);
                    }
                }
                catch (Exception)
                {
                    return new AccountManager();
                }

            }
            return new AccountManager();
        }
    }
}
