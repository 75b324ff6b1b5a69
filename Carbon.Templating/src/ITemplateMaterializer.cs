namespace Carbon.Templating
{
    /// <summary>
    /// Finds templates by name: a name starting with "/" from the root, others relative to the
    /// caller's folder.
    /// </summary>
    public interface ITemplateMaterializer
    {
        bool TryGet(string name, out Template template);

        bool TryGet(string name, Template caller, out Template template);
    }
}
