/*
 * Holds one object of type T in memory and mirrors it to a JSON file in the plugin's data storage
 * directory. The object is loaded at construction, and every save rewrites the whole file.
 */
using Newtonsoft.Json;
using Resto.Front.Api.UI;
using System.IO;

namespace Resto.Front.Api.TormeTix
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;

        public Storage(string filename)
        {
            this.filename = filename;
            var filepath = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if(!System.IO.File.Exists(filepath))
            {
                data = new T();
            } else
            {
                // Malformed JSON makes JsonConvert throw out of the constructor, while JSON that
                // yields null falls back to a new T.
                data = JsonConvert.DeserializeObject<T>(System.IO.File.ReadAllText(filepath));


                if (data == null)
                {
                    data = new T();
                }
            }
            // Saving right away creates the file on first use.
            Save();
        }

        object lock_obj = new object();

        public void Save()
        {
            // The lock stops saves through this instance from writing the file at the same time.
            lock (lock_obj)
            {


                System.IO.File.WriteAllText(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }
        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }

 
}
