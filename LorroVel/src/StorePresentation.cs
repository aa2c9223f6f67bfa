/*
 * Turns store HTML into catalog data. Enrich reads one detail page into a StoreEntry, while
 * HypervisorUrls and Popular pull link lists through the shared Links parser. Every regex runs
 * with a two-second timeout, and Plain reduces markup to single-spaced text.
 */
using System.Text.RegularExpressions;

namespace LorroVel;

public static class StorePresentation{
 /// <summary>
 /// Enrich stamps this into DetailSchema, so entries enriched under another value can be told
 /// apart.
 /// </summary>
 public const int Schema=2;
 static Match Match(string text,string pattern)=>Regex.Match(text,pattern,RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(2));
 static string Plain(string html)=>Regex.Replace(StoreLinks.Text(html),"\\s+"," ",RegexOptions.None,TimeSpan.FromSeconds(2)).Trim();
 /// <summary>
 /// Matches "hypervisor" or a standalone HV in any case, but the lookbehind skips "non-HV" and "non
 /// HV".
 /// </summary>
 public static bool HypervisorTitle(string title)=>Match(title,@"\bhypervisor\b|(?<!non[- ])\bHV\b").Success;
 public static string Title(StoreEntry entry)=>entry.DisplayTitle??entry.Information?.Title??entry.CanonicalTitle??ArchiveLibrary.Title(entry.Title+".zip");
 /// <summary>
 /// Null gives an empty array. Example: "MULTI5/ENG, eng" splits into three tokens, loses MULTI5,
 /// then dedupes to ["ENG"].
 /// </summary>
 public static string[] Languages(string value)=>(value??"").Split(['/',',',' '],StringSplitOptions.RemoveEmptyEntries).Where(s=>!s.StartsWith("MULTI",StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
 public static StoreEntry Summary(StoreEntry entry)=>entry with{Description=null,Sources=null,CanonicalTitle=Title(entry),Information=null};
 public static StoreEntry Enrich(StoreEntry entry,string html,bool sources=true){
  string head=html[..Math.Min(html.Length,6000)];
  string cover=Regex.Matches(html,"<img\\b[^>]*?\\bsrc=[\"']([^\"']+)[\"']",RegexOptions.IgnoreCase,TimeSpan.FromSeconds(2)).Select(m=>StoreArtworkCache.Normalize(m.Groups[1].Value)).OfType<string>().FirstOrDefault();
  string genres=Match(head,@"Genres(?:/Tags)?:\s*(.*?)(?:<br\b|</p>)").Groups[1].Value,lang=Match(head,@"Languages?:\s*(.*?)(?:<br\b|</p>)").Groups[1].Value;
  string descriptionSource=Match(html,@"Game Description\s*</div>\s*<div\b[^>]*>(.*?)(?:</div>|<h[1-6]\b)").Groups[1].Value;
  if(descriptionSource.Length==0)descriptionSource=Match(html,@"<h[1-6]\b[^>]*>\s*Game Description\s*</h[1-6]>(.*?)(?:<h[1-6]\b|$)").Groups[1].Value;
  string description=Plain(descriptionSource);if(description.Length>12000)description=description[..12000];
  // Source links are taken only from text before the updates section, so patch links are not
  // counted as game sources.
  Match updates=Match(html,"(?:Game\\s+Updates|Updates\\s+and\\s+Patches)");
  // A title shorter than 2 or longer than 300 characters falls back to the archive-derived name.
  string heading=Match(html,@"<h3\b[^>]*>(.*?)</h3>").Groups[1].Value,display=Plain(Regex.Replace(Match(heading,@"<strong\b[^>]*>(.*?)</strong>").Groups[1].Value,@"<span\b[^>]*>.*?</span>","",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(2)));if(display.Length is<2 or>300)display=ArchiveLibrary.Title(entry.Title+".zip");
  // NotGame needs all three: no cover, no numbered heading tag, and no genres or mirror marker.
  return entry with{CoverUrl=cover,Genres=Plain(genres).Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).Take(20).ToArray(),Language=Plain(lang),Description=description.Length>0?description:"Der er endnu ingen kort beskrivelse fra kilden.",Sources=sources?StoreLinks.Extract(updates.Success?html[..updates.Index]:html):null,CanonicalTitle=display,Hypervisor=HypervisorTitle(entry.Title)||Match(Plain(heading),@"#HV\d|Hypervisor").Success,DetailSchema=Schema,NotGame=cover==null&&!Match(Plain(heading),@"#(?:HV)?\d").Success&&!Match(html,"Genres(?:/Tags)?:|Download Mirrors").Success};
 }
 public static string[] HypervisorUrls(string html)=>Links(Match(html,@"<ul\b[^>]*\bclass=[""']lcp_catlist[""'][^>]*>(.*?)</ul>").Groups[1].Value).Select(e=>e.Url).ToArray();
 /// <summary>
 /// Any other period counts as week. Year keeps up to 150 links and the others keep 50, after
 /// case-insensitive URL dedupe.
 /// </summary>
 public static IReadOnlyList<(string Url,string Title,string Cover)> Popular(string html,string period){string heading=period=="year"?"Top 150 Repacks of the Year":"Most Popular Repacks of the "+(period=="month"?"Month":"Week");Match section=Match(html,Regex.Escape(heading)+@"\s*</h2>(.*?)</div>\s*</div>");return Links(section.Groups[1].Value).DistinctBy(e=>e.Url,StringComparer.OrdinalIgnoreCase).Take(period=="year"?150:period=="month"?50:50).ToArray();}
 /// <summary>
 /// Only https links to the one store host with a single-segment path pass. The title attribute
 /// wins over the inner markup.
 /// </summary>
 static IEnumerable<(string Url,string Title,string Cover)> Links(string html){foreach(Match a in Regex.Matches(html,"<a\\b([^>]*)>(.*?)</a>",RegexOptions.IgnoreCase|RegexOptions.Singleline,TimeSpan.FromSeconds(2))){string href=System.Net.WebUtility.HtmlDecode(Match(a.Groups[1].Value,"\\bhref=[\"']([^\"']+)[\"']").Groups[1].Value);if(Uri.TryCreate(href,UriKind.Absolute,out Uri? uri)&&uri.Host=="fitgirl-repacks.site"&&uri.Scheme=="https"&&!uri.AbsolutePath.Trim('/').Contains('/')&&uri.AbsolutePath!="/"){string title=Match(a.Groups[1].Value,"\\btitle=[\"']([^\"']*)[\"']").Groups[1].Value,image=System.Net.WebUtility.HtmlDecode(Match(a.Groups[2].Value,"<img\\b[^>]*?\\bsrc=[\"']([^\"']+)[\"']").Groups[1].Value);yield return(StoreLinks.Page(href).AbsoluteUri,Plain(title.Length>0?title:a.Groups[2].Value),StoreArtworkCache.Normalize(image));}}}
}
