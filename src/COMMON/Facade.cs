/*
 * Keeps the list of databases as an XML-serialized List<Database> in db.xml under the user's local
 * application data folder. Each change reads the whole file, edits the list in memory and rewrites
 * the file, so each call sees what earlier calls saved. A missing file reads as an empty list. The
 * class also hands out new web-service clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using OutlookPlugin.wbService;

namespace COMMON
{
    public class Facade
    {
        // The same file as the xmlFile field of ImportUserControl.
        private readonly string xmlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WorkBook", "Importer", "db.xml");
        private readonly XmlSerializer serializer = new XmlSerializer(typeof(List<Database>));

        public List<Database> GetDatabaseListe()
        {
            if (!File.Exists(xmlFile))
            {
                return new List<Database>();
            }

            using (var stream = File.OpenRead(xmlFile))
            {
                return (List<Database>)serializer.Deserialize(stream);
            }
        }

        public void AddDatabase(Database database)
        {
            var databases = GetDatabaseListe();
            databases.Add(database);
            SaveDatabaseListe(databases);
        }

        public void DeleteDatabase(string name)
        {
            var databases = GetDatabaseListe();
            // Removes every entry with that name, so entries that share a name go together. An
            // unknown name removes nothing, yet the file is still rewritten.
            databases.RemoveAll(d => d.Name == name);
            SaveDatabaseListe(databases);
        }

        public Service LoadWebService()
        {
            return new Service();
        }

        private void SaveDatabaseListe(List<Database> databases)
        {
            // Creates the folder chain on the first save, because File.Create fails when the
            // folder is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(xmlFile));
            using (var stream = File.Create(xmlFile))
            {
                serializer.Serialize(stream, databases);
            }
        }
    }
}
