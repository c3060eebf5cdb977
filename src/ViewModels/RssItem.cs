/*
 * Plain holder for one feed entry; all three strings default to empty.
 */
namespace syrifen.ViewModels;

public class RssItem
{
    public string Title { get; set; } = "";
    public string Link { get; set; } = "";
    public string Summary { get; set; } = "";
}
