/*
 * Loads and saves user preferences as name/value option elements in an XML file, keeping the keys
 * in ProtectedKeys encrypted with Windows DPAPI for the current user. The values dictionary holds
 * every readable setting as plain text. protectedValues holds the sealed element for each
 * protected key, including any that could not be decrypted, so those survive a rewrite unchanged.
 * Every change goes through WriteOptions, which builds the next state on copies, writes a
 * temporary file and swaps it in, and only then updates memory. In temporary mode nothing touches
 * disk.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System;
using System.Security.Cryptography;
using System.Text;

internal sealed class Preferences
{
    internal static readonly string[] Providers = { "DuckDuckGo", "Google", "Bing", "Personalizado" };
    private static readonly HashSet<string> ProtectedKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "HistoryVisits", "Visits", "SearchChoices", "HiddenAddressSuggestions",
        "HomeTasks", "HomeWidgetNote", "Session", "LastClosedWindow", "Workspaces"
    };
    private const string DpapiMarker = "dpapi-current-user";
    /// <summary>
    /// The key name is passed to DPAPI as entropy, so a sealed value only decrypts under the same
    /// key it was stored with.
    /// </summary>
    static byte[] KeyContext(string key){return Encoding.UTF8.GetBytes("Horizonte/Preferences/1/"+key);}
    static XElement Seal(string key,string value){
        try{var protectedValue=ProtectedData.Protect(Encoding.UTF8.GetBytes(value),KeyContext(key),DataProtectionScope.CurrentUser);
            return new XElement("option",new XAttribute("name",key),new XAttribute("protection",DpapiMarker),Convert.ToBase64String(protectedValue));
        }catch(CryptographicException e){throw new IOException("O Windows não conseguiu cifrar as preferências.",e);}
    }
    void ReadOption(XElement item){
        var key=(string)item.Attribute("name");if(string.IsNullOrEmpty(key))return;
        var marker=(string)item.Attribute("protection");
        // Unprotected keys, and protected keys stored without a marker, are read as plain text;
        // the constructor then seals the latter.
        if(!ProtectedKeys.Contains(key)||marker==null){values[key]=item.Value;return;}
        protectedValues[key]=new XElement(item);
        // The element is kept even when its marker is unknown or decryption fails; the key then
        // stays out of values but is written back on the next save.
        if(marker!=DpapiMarker)return;
        try{var plain=ProtectedData.Unprotect(Convert.FromBase64String(item.Value),KeyContext(key),DataProtectionScope.CurrentUser);
            values[key]=Encoding.UTF8.GetString(plain);
        }catch(FormatException){}catch(CryptographicException){}
    }
    internal string Provider => Get("Search", "DuckDuckGo");
    
    /// <summary>
    /// Any provider name not listed here falls back to DuckDuckGo.
    /// </summary>
    internal string SearchEndpoint => Provider switch {
        "Google" => "https://www.google.com/search",
        "Bing" => "https://www.bing.com/search",
        "Personalizado" => Get("CustomEndpoint", "https://duckduckgo.com/"),
        _ => "https://duckduckgo.com/"
    };
    
    internal string SearchParameter => Provider == "Personalizado" ? Get("CustomParameter", "q") : "q";
    private readonly string folder;
    private readonly string file;
    private readonly Dictionary<string, string> values=new Dictionary<string,string>();
    private readonly Dictionary<string,XElement> protectedValues=new Dictionary<string,XElement>(StringComparer.Ordinal);
    private readonly bool temporaryOnly;
    internal Preferences(string folder, bool temporaryOnly = false)
    {
        this.folder = folder;
        this.temporaryOnly = temporaryOnly;
        // In temporary mode file stays null and nothing is loaded.
        if(temporaryOnly)return;
        file = Path.Combine(folder, "configuracoes.xml");
        // On a read error, whatever was loaded so far is kept; errors from the resealing rewrite
        // below are swallowed here as well.
        try
        {
            string legacy = Path.Combine(folder, "pesquisa.txt");
            if (File.Exists(legacy))
            {
                string provider = File.ReadAllText(legacy).Trim();
                // The legacy file seeds the provider only if it names one of Providers; a Search
                // option in the XML file, read next, overrides it.
                if (Array.IndexOf(Providers, provider) >= 0) values["Search"] = provider;
            }
            if (File.Exists(file))
            {
                foreach (XElement item in XElement.Load(file).Elements("option")) ReadOption(item);
                // A protected key that was loaded as plain text triggers a rewrite so that it is
                // sealed on disk.
                if (values.Any(pair => ProtectedKeys.Contains(pair.Key) && !protectedValues.ContainsKey(pair.Key))) SetMany();
            }
        }catch (IOException) { } catch (UnauthorizedAccessException) { } catch (XmlException) { }
    }
    internal string Get(string key, string fallback = "") { return values.TryGetValue(key, out string v) ? v : fallback; }
    /// <summary>
    /// A missing or unparsable value, including the empty default, returns fallback.
    /// </summary>
    internal bool Enabled(string key, bool fallback = false) { return bool.TryParse(Get(key), out bool enabled) ? enabled : fallback; }
    internal void Set(string key, string value) { SetMany(new KeyValuePair<string, string>(key, value)); }
    internal void SetMany(params KeyValuePair<string, string>[] updates){WriteOptions(new string[0],updates);}
    internal void ResetOptions(IEnumerable<string> resetKeys,params KeyValuePair<string,string>[] defaults){WriteOptions(resetKeys,defaults);}
    void WriteOptions(IEnumerable<string> resetKeys,KeyValuePair<string,string>[] updates)
    {
        if(temporaryOnly){
            foreach(string key in resetKeys)values.Remove(key);
            foreach(var pair in updates)values[pair.Key]=pair.Value;return;
        }
        var next=new Dictionary<string,string>(values);
        var nextProtected=new Dictionary<string,XElement>(protectedValues,StringComparer.Ordinal);
        foreach(string key in resetKeys){next.Remove(key);nextProtected.Remove(key);}
        foreach(var pair in updates){
            // A sealed value that could not be decrypted cannot be replaced with a non-empty
            // value; only an empty string may overwrite it.
            if(nextProtected.ContainsKey(pair.Key)&&!values.ContainsKey(pair.Key)&&pair.Value.Length!=0)
                throw new IOException("A preferência cifrada não está acessível nesta conta do Windows.");
            // A new or changed value drops the old sealed element so it is resealed below, while
            // an unchanged value keeps its existing element.
            if(!values.ContainsKey(pair.Key)||values[pair.Key]!=pair.Value)nextProtected.Remove(pair.Key);
            next[pair.Key]=pair.Value;
        }
        // Sealing happens after all updates, so each protected key is encrypted once with its
        // final value.
        foreach(var pair in next)if(ProtectedKeys.Contains(pair.Key)&&!nextProtected.ContainsKey(pair.Key))
            nextProtected.Add(pair.Key,Seal(pair.Key,pair.Value));
        Directory.CreateDirectory(folder);
        string temp=Path.Combine(folder,Guid.NewGuid().ToString("N")+".tmp");
        // The file is replaced only after the whole document is saved, and memory is updated only
        // after that, so any exception leaves both the old file and the in-memory state as they
        // were.
        try{
            var plainNodes=next.Where(pair=>!ProtectedKeys.Contains(pair.Key))
                .Select(pair=>new XElement("option",new XAttribute("name",pair.Key),pair.Value));
            // Plain options are written first, followed by the sealed elements.
            var document=new XElement("horizonte",plainNodes.Concat(nextProtected.Values));
            document.Save(temp);
            if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
            values.Clear();foreach(var pair in next)values.Add(pair.Key,pair.Value);
            protectedValues.Clear();foreach(var pair in nextProtected)protectedValues.Add(pair.Key,pair.Value);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
}
