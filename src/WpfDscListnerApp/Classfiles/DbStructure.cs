/*
 * Plain data holder for a project row: id, URL and two integer flags.
 */
namespace WpfDscListnerApp.Classfiles
{
    class DbStructure
    {
        public int projectId { get; set; }
        public string projectUrl { get; set; }
        public int isValid { get; set; }
        public int isLocal { get; set; }
    }
}
