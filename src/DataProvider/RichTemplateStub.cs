namespace DataProvider
{
    /// <summary>
    ///  Inner class to represent a child operation -- Not supported in this release.
    /// </summary>
    internal sealed class RichTemplateStub : IStateHolder
    {
        /// <summary>
        ///  Create based on string
        /// </summary>
        /// <param name="text"></param>
        /// <param name="basePath"></param>
        public RichTemplateStub(string text, string basePath)
        {
            throw new ProviderException("mirorel:rich_template", "Not supported in this edition.");
        }
        /// <summary>
        ///  Obtain an instance of an Operation template
        /// </summary>
        /// <returns></returns>
        public ResultItem GetRichTemplate()
        {
            ResultItem res = null;
            return res;
        }
        /// <summary>
        ///  Execute an OpDef -- not supported.
        /// </summary>
        public void Render(ScriptContext context)
        {
            throw new ProviderException("mirorel:rich_template", "Not supported in this edition.");
        }
        /// <summary>
        ///  Clear all memory of saved templates
        /// </summary>
        public void Refresh()
        {
            throw new ProviderException("mirorel:rich_template", "Not supported in this edition.");
        }
    }
}
