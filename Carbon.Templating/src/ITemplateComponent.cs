namespace Carbon.Templating
{
    /// <summary>
    /// A component that renders an element such as &lt;Card(title: x)&gt;, registered by name in a
    /// ComponentDictionary.
    /// </summary>
    public interface ITemplateComponent
    {
        void Render(ComponentContext context);
    }
}
