/*
 * Settings bound from the DB configuration section; DbPort is an int and every other value is a
 * string.
 */
namespace Ralvirix.Core.Database
{
    public class DatabaseSettings
    {
        public string DbDriver { get; set; }
        public string DbName { get; set; }
        public int DbPort { get; set; }
        public string DbPwd { get; set; }
        public string DbServer { get; set; }
        public string DbSetup { get; set; }
        public string DbUser { get; set; }
    }
}
