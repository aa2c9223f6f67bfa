// Stand-in for the catalogue site (fitgirl-repacks.site): its WordPress REST API and the few pages
// FitGirlCatalogProvider reads. It is NOT the site: it serves only the posts the test gives it, all
// in one category ("lossless-repack", id 7), and ignores the date filters and _fields (every post is
// sent whole). Served:
//   /wp-json/wp/v2/categories?slug=lossless-repack
//   /wp-json/wp/v2/posts?page=&per_page=&include=&slug=   (X-WP-Total / X-WP-TotalPages; a page past
//     the end answers 400 rest_post_invalid_page_number like WordPress)
//   /wp-json/wp/v2/posts/<id>
//   /feed/                                   (RSS of the newest posts)
//   /all-hypervisor-bypassed-repacks-a-z/    (the posts in Hypervisor)
//   /, /pop-repacks/, /popular-repacks-of-the-year/  (popularity lists: Week, Month, Year)
using System.Globalization;
using System.Net;
using System.Text;

namespace StoreStubs;

/// <summary>A catalogue post: Content is the post's HTML body.</summary>
public sealed record StubPost(long Id, string Slug, string Title, string Content, DateTimeOffset Published, DateTimeOffset? Modified = null)
{
    public string Link => "https://fitgirl-repacks.site/" + Slug + "/";
}

public sealed class CatalogSiteStub(IEnumerable<StubPost> posts) : StubServer
{
    private readonly List<StubPost> _posts = posts.ToList();

    /// <summary>Slugs listed on the hypervisor page.</summary>
    public List<string> Hypervisor { get; } = [];

    /// <summary>Slugs of the popularity lists; by default every post, newest first.</summary>
    public List<string>? Popular { get; set; }

    public void Add(StubPost post) { lock (_posts) _posts.Add(post); }

    private StubPost[] Posts() { lock (_posts) return _posts.OrderBy(p => p.Id).ToArray(); }

    protected override async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response, CancellationToken ct)
    {
        var path = request.Url!.AbsolutePath;
        var query = request.QueryString;
        if (path == "/wp-json/wp/v2/categories")
        {
            // Only the slug lossless-repack is known here, so any other slug, or no slug at all,
            // gives an empty list; WordPress lists every category when no slug is given.
            await JsonAsync(response, query["slug"] == "lossless-repack" ? new object[] { new { id = 7, slug = "lossless-repack", name = "Lossless Repack" } } : []);
            return;
        }
        if (path.StartsWith("/wp-json/wp/v2/posts/", StringComparison.Ordinal))
        {
            var post = Posts().FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == path["/wp-json/wp/v2/posts/".Length..]);
            if (post is null) await JsonAsync(response, new { code = "rest_post_invalid_id" }, 404);
            else await JsonAsync(response, Json(post));
            return;
        }
        if (path == "/wp-json/wp/v2/posts")
        {
            // Posts come out ordered by id, lowest first, and any order or orderby parameter is
            // ignored; WordPress sorts posts by date, newest first, unless told otherwise.
            IEnumerable<StubPost> selected = Posts();
            if (query["include"] is { } include) selected = selected.Where(p => include.Split(',').Contains(p.Id.ToString(CultureInfo.InvariantCulture)));
            if (query["slug"] is { } slug) selected = selected.Where(p => slug.Split(',').Contains(p.Slug));
            var all = selected.ToArray();
            // A per_page below 1 or above 100, or a page below 1, is clamped here, while WordPress
            // rejects such values with a 400 rest_invalid_param error.
            var perPage = int.TryParse(query["per_page"], out var size) ? Math.Clamp(size, 1, 100) : 10;
            var page = int.TryParse(query["page"], out var number) ? Math.Max(1, number) : 1;
            // When nothing matches, this reports one page and serves page 1 as an empty list;
            // WordPress sends X-WP-TotalPages 0 in that case.
            var pages = Math.Max(1, (all.Length + perPage - 1) / perPage);
            if (page > pages)
            {
                await JsonAsync(response, new { code = "rest_post_invalid_page_number", message = "The page number requested is larger than the number of pages available." }, 400);
                return;
            }
            response.AddHeader("X-WP-Total", all.Length.ToString(CultureInfo.InvariantCulture));
            response.AddHeader("X-WP-TotalPages", pages.ToString(CultureInfo.InvariantCulture));
            await JsonAsync(response, all.Skip((page - 1) * perPage).Take(perPage).Select(Json).ToArray());
            return;
        }
        switch (path)
        {
            case "/feed/":
                var items = string.Concat(Posts().OrderByDescending(p => p.Published).Take(10).Select(p =>
                    $"<item><title>{WebUtility.HtmlEncode(p.Title)}</title><link>{p.Link}</link><category><![CDATA[Lossless Repack]]></category></item>"));
                await TextAsync(response, $"<?xml version=\"1.0\" encoding=\"UTF-8\"?><rss version=\"2.0\"><channel><title>Stand-in</title>{items}</channel></rss>", "application/rss+xml; charset=utf-8");
                return;
            case "/all-hypervisor-bypassed-repacks-a-z/":
                await TextAsync(response, "<html><body><ul class=\"lcp_catlist\" id=\"lcp_instance_0\">"
                    + string.Concat(Hypervisor.Select(s => $"<li><a href=\"https://fitgirl-repacks.site/{s}/\" title=\"{s}\">{s}</a></li>")) + "</ul></body></html>");
                return;
            case "/" or "/pop-repacks/" or "/popular-repacks-of-the-year/":
                var heading = path switch { "/" => "Most Popular Repacks of the Week", "/pop-repacks/" => "Most Popular Repacks of the Month", _ => "Top 150 Repacks of the Year" };
                var slugs = Popular ?? Posts().OrderByDescending(p => p.Published).Select(p => p.Slug).ToList();
                var links = new StringBuilder();
                foreach (var s in slugs) links.Append($"<div class=\"widget-grid-view-image\"><a href=\"https://fitgirl-repacks.site/{s}/\" title=\"{s}\"><img src=\"https://i1.imageban.ru/out/{s}.jpg\"></a></div>");
                await TextAsync(response, $"<html><body><div class=\"jetpack_top_posts_widget\"><h2 class=\"widgettitle\">{heading}</h2><div class=\"widgets-grid-layout no-grav\">{links}</div></div></body></html>");
                return;
            default:
                await StatusAsync(response, 404);
                return;
        }
    }

    private static object Json(StubPost post) => new
    {
        id = post.Id,
        link = post.Link,
        date_gmt = post.Published.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        modified_gmt = (post.Modified ?? post.Published).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
        title = new { rendered = WebUtility.HtmlEncode(post.Title) },
        content = new { rendered = post.Content, @protected = false }
    };
}
