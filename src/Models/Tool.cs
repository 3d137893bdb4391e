namespace JaldeVik.Models;

/// <summary>
/// One sidebar entry: Id picks the view model, Icon is path geometry data, Order is the display
/// position.
/// </summary>
public class Tool
{
    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Icon { get; }
    public string ViewName { get; }
    public int Order { get; }

    public Tool(string id, string name, string description, string icon, string viewName, int order)
    {
        Id = id;
        Name = name;
        Description = description;
        Icon = icon;
        ViewName = viewName;
        Order = order;
    }
}
