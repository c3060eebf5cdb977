/*
 * Downloads an RSS document over HTTP from the address returned by AppSettings.ResolveUrl and
 * turns each "item" element into an RssItem. Element names are matched by local name only, so
 * items and fields in an XML namespace still match. A missing title becomes "(no title)", and a
 * missing link or description becomes an empty string. There is no try/catch, so network and XML
 * parse errors reach the caller.
 */
using syrifen.Models;
using syrifen.ViewModels;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Xml.Linq;

namespace syrifen.Services;

public class RssService
{
    public async Task<ObservableCollection<RssItem>> GetFeedAsync(string url)
    {
        var items  = new ObservableCollection<RssItem>();
        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("User-Agent", "StudioRssReader/1.0 (Contact: support@gamenews.example)");

        var content = await client.GetStringAsync(AppSettings.ResolveUrl(url));
        var xdoc    = XDocument.Parse(content);

        // Descendants searches the whole tree, so items are found at any depth, for example under
        // channel.
        foreach (var item in xdoc.Descendants().Where(e => e.Name.LocalName == "item"))
        {
            items.Add(new RssItem
            {
                Title   = item.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value       ?? "(no title)",
                Link    = item.Elements().FirstOrDefault(e => e.Name.LocalName == "link")?.Value        ?? "",
                Summary = item.Elements().FirstOrDefault(e => e.Name.LocalName == "description")?.Value ?? ""
            });
        }

        return items;
    }
}
