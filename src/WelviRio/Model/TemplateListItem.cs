namespace WelviRio.Model
{
    /// <summary>
    /// One entry of the template picker.
    /// </summary>
    public class TemplateListItem
    {
        public string FileName { get; set; }
        public TemplateSourceType Source { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// False for a premium template the licence does not cover.
        /// </summary>
        public bool IsEnabled { get; set; }
    }
}
