namespace COMMON
{
    /// <summary>A database that the add-in can work with, kept in db.xml.</summary>
    public class Database
    {
        public string Name { get; set; }

        /// <summary>The address of the web service that serves this database.</summary>
        public string Address { get; set; }
    }
}
