// Stand-in for the Aras Innovator server, a host program that is not rebuilt here: a plain HTTP
// server for local runs and tests, the peer of the IOM stand-in in stubs/ArasIom.
//
//   ArasServer <port> <items.aml> <vaultDir> <database>[,<database>...]
//
// It listens on 127.0.0.1, holds the items of the AML file in memory (User items with login_name
// and password, Vaults, CAD items, Files, relationships...), keeps file contents in the vault
// folder under their File ids and serves the databases named, which all see the same items.
// Every answer is computed from the request and the data. Each request is written as one line to
// standard output (method, path, SOAP action, the session's user, the body's encoding, the AML).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

internal class ArasServer
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string FaultNs = "http://www.aras.com/InnovatorFault";

    private readonly XmlDocument _Store = new XmlDocument();
    private readonly Dictionary<string, XmlElement> _ById = new Dictionary<string, XmlElement>();
    private readonly Dictionary<string, Session> _Sessions = new Dictionary<string, Session>();
    private readonly string _VaultDir;
    private readonly string[] _Databases;
    private bool _Loading;

    private class Session
    {
        public string UserId;
        public string Database;
    }

    private class Fault : Exception
    {
        public readonly string Code;
        public readonly string Cause;

        public Fault(string code, string message, string cause = null) : base(message)
        {
            Code = code;
            Cause = cause;
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: ArasServer <port> <items.aml> <vaultDir> <database>[,<database>...]");
            return 2;
        }
        ArasServer server = new ArasServer(args[1], args[2], args[3].Split(','));
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + args[0]);
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => server.Handle(context));
        }
    }

    private ArasServer(string itemsFile, string vaultDir, string[] databases)
    {
        _VaultDir = vaultDir;
        _Databases = databases;
        Directory.CreateDirectory(vaultDir);
        _Store.LoadXml("<Items/>");
        _Loading = true;
        ApplyAml(File.ReadAllText(itemsFile), new Session(), _Store);
        _Loading = false;
    }

    // ------------------------------------------------------------------------------------------
    // HTTP
    // ------------------------------------------------------------------------------------------

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        int status = 200;
        string contentType = "text/xml; charset=utf-8";
        byte[] answer;
        try
        {
            string encoding = request.Headers["Content-Encoding"];
            byte[] body = ReadBody(request.InputStream, encoding);
            Session session = SessionOf(request.Headers["Authorization"]);
            Console.WriteLine("{0} {1} action={2} user={3} encoding={4} {5}", request.HttpMethod, path, request.Headers["SOAPAction"],
                session == null ? "" : Prop(_ById[session.UserId], "login_name"), encoding, Encoding.UTF8.GetString(body).Replace('\n', ' '));
            bool serverPage = path.EndsWith("/Server/InnovatorServer.aspx", StringComparison.OrdinalIgnoreCase);
            if (serverPage && request.HttpMethod == "POST")
            {
                answer = Encoding.UTF8.GetBytes(Soap(request.Headers["SOAPAction"], Encoding.UTF8.GetString(body), session, out status));
            }
            else if (path.EndsWith("/Server/OAuthServerDiscovery.aspx", StringComparison.OrdinalIgnoreCase))
            {
                contentType = "application/json";
                answer = Json(new Dictionary<string, string>
                {
                    ["token_endpoint"] = "http://" + request.Url.Authority + "/oauth/connect/token",
                    ["protocol_type"] = "Identity_4_0"
                });
            }
            else if (path == "/oauth/connect/token" && request.HttpMethod == "POST")
            {
                contentType = "application/json";
                System.Collections.Specialized.NameValueCollection form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                answer = Token(form["grant_type"], form["username"], form["password"], form["database"], out status);
            }
            else if (path.StartsWith("/customtoken/"))
            {
                // The token service that CustomLoginTokenUrl names: /customtoken/<database>/<login_name>.
                contentType = "application/json";
                string[] parts = path.Split('/');
                answer = Token("custom", parts.Length > 3 ? Uri.UnescapeDataString(parts[3]) : "", null, parts[2], out status);
            }
            else if (path.EndsWith("/Server/DBList.aspx", StringComparison.OrdinalIgnoreCase))
            {
                answer = Encoding.UTF8.GetBytes("<DBList>" + string.Concat(_Databases.Select(db => "<DB id=\"" + SecurityElement.Escape(db) + "\"/>")) + "</DBList>");
            }
            else if (path.StartsWith("/vault/"))
            {
                contentType = "application/octet-stream";
                answer = Vault(request.HttpMethod, path.Substring("/vault/".Length), body, session, out status);
            }
            else if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && (path == "/" || serverPage))
            {
                contentType = "text/plain";
                answer = Encoding.UTF8.GetBytes("Aras Innovator stand-in; databases: " + string.Join(",", _Databases));
            }
            else
            {
                status = 404;
                contentType = "text/plain";
                answer = Encoding.UTF8.GetBytes("Not found: " + request.HttpMethod + " " + path);
            }
            answer = Compress(answer, request.Headers["Accept-Encoding"], context.Response);
        }
        catch (Exception e)
        {
            status = 500;
            contentType = "text/plain";
            answer = Encoding.UTF8.GetBytes(e.ToString());
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = answer.Length;
        if (request.HttpMethod != "HEAD")
        {
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }
        context.Response.Close();
    }

    private static byte[] ReadBody(Stream input, string encoding)
    {
        if (encoding == "gzip")
        {
            input = new GZipStream(input, CompressionMode.Decompress);
        }
        else if (encoding == "deflate")
        {
            input = new DeflateStream(input, CompressionMode.Decompress);
        }
        MemoryStream body = new MemoryStream();
        input.CopyTo(body);
        return body.ToArray();
    }

    private static byte[] Compress(byte[] answer, string acceptEncoding, HttpListenerResponse response)
    {
        string encoding = acceptEncoding == null ? null : acceptEncoding.Contains("gzip") ? "gzip" : acceptEncoding.Contains("deflate") ? "deflate" : null;
        if (encoding == null)
        {
            return answer;
        }
        MemoryStream compressed = new MemoryStream();
        using (Stream zip = encoding == "gzip" ? new GZipStream(compressed, CompressionLevel.Fastest) : new DeflateStream(compressed, CompressionLevel.Fastest))
        {
            zip.Write(answer, 0, answer.Length);
        }
        response.AddHeader("Content-Encoding", encoding);
        return compressed.ToArray();
    }

    private static byte[] Json(Dictionary<string, string> values)
    {
        return JsonSerializer.SerializeToUtf8Bytes(values);
    }

    private Session SessionOf(string authorization)
    {
        lock (_Sessions)
        {
            return authorization != null && authorization.StartsWith("Bearer ") && _Sessions.TryGetValue(authorization.Substring(7), out Session session) ? session : null;
        }
    }

    /// <summary>
    /// Hands out a token for a user of a served database: "password" checks login_name and
    /// password; "windows" (the Windows sign-in) and "custom" (the token service) vouch for the
    /// login_name they are given.
    /// </summary>
    private byte[] Token(string grant, string loginName, string password, string database, out int status)
    {
        string error = null;
        XmlElement user;
        lock (_Store)
        {
            user = Items("User").FirstOrDefault(u => string.Equals(Prop(u, "login_name"), loginName, StringComparison.OrdinalIgnoreCase));
        }
        if (!_Databases.Contains(database))
        {
            error = "Unknown database '" + database + "'.";
        }
        else if (user == null)
        {
            error = "Unknown user '" + loginName + "'.";
        }
        else if (grant == "password" ? Prop(user, "password") != password : grant != "windows" && grant != "custom")
        {
            error = "Authentication failed for '" + loginName + "'.";
        }
        if (error != null)
        {
            status = 400;
            return Json(new Dictionary<string, string> { ["error"] = "invalid_grant", ["error_description"] = error });
        }
        string token = NewId();
        lock (_Sessions)
        {
            _Sessions[token] = new Session { UserId = user.GetAttribute("id"), Database = database };
        }
        status = 200;
        return Json(new Dictionary<string, string> { ["access_token"] = token, ["token_type"] = "Bearer" });
    }

    private byte[] Vault(string method, string fileId, byte[] body, Session session, out int status)
    {
        string file = Path.Combine(_VaultDir, Path.GetFileName(fileId));
        status = 200;
        if (session == null)
        {
            status = 401;
            return Encoding.UTF8.GetBytes("Not logged in.");
        }
        if (method == "PUT")
        {
            File.WriteAllBytes(file, body);
            return new byte[0];
        }
        if (!File.Exists(file))
        {
            status = 404;
            return Encoding.UTF8.GetBytes("No file '" + fileId + "' in the vault.");
        }
        return File.ReadAllBytes(file);
    }

    private string Soap(string action, string aml, Session session, out int status)
    {
        status = 200;
        XmlDocument answer = new XmlDocument();
        answer.LoadXml("<SOAP-ENV:Envelope xmlns:SOAP-ENV='" + SoapNs + "'><SOAP-ENV:Body/></SOAP-ENV:Envelope>");
        XmlElement result = answer.CreateElement("Result");
        try
        {
            if (session == null)
            {
                throw new Fault("SOAP-ENV:Server.Authentication", "Not logged in.");
            }
            if (action == "ValidateUser")
            {
                XmlElement user;
                lock (_Store)
                {
                    user = Output(_ById[session.UserId], null, answer);
                }
                user.AppendChild(answer.CreateElement("database")).InnerText = session.Database;
                result.AppendChild(user);
            }
            else if (action == "Logoff")
            {
                lock (_Sessions)
                {
                    _Sessions.Remove(_Sessions.First(s => s.Value == session).Key);
                }
            }
            else
            {
                foreach (XmlNode node in ApplyAml(aml, session, answer))
                {
                    result.AppendChild(node);
                }
            }
            answer.DocumentElement.FirstChild.AppendChild(result);
        }
        catch (Exception e)
        {
            // An error the server did not mean answers as a fault too.
            status = 500;
            answer.DocumentElement.FirstChild.AppendChild(FaultElement(answer, e as Fault ?? new Fault("SOAP-ENV:Server", e.Message, e.ToString())));
        }
        return answer.OuterXml;
    }

    private static XmlElement FaultElement(XmlDocument doc, Fault fault)
    {
        XmlElement element = doc.CreateElement("SOAP-ENV", "Fault", SoapNs);
        element.SetAttribute("xmlns:af", FaultNs);
        element.AppendChild(doc.CreateElement("faultcode")).InnerText = fault.Code;
        element.AppendChild(doc.CreateElement("faultstring")).InnerText = fault.Message;
        XmlElement detail = (XmlElement)element.AppendChild(doc.CreateElement("detail"));
        detail.AppendChild(doc.CreateElement("af", "legacy_detail", FaultNs)).InnerText = fault.Message;
        XmlElement exception = (XmlElement)detail.AppendChild(doc.CreateElement("af", "exception", FaultNs));
        exception.SetAttribute("message", fault.Message);
        if (fault.Cause != null)
        {
            ((XmlElement)exception.AppendChild(doc.CreateElement("af", "innerException", FaultNs))).SetAttribute("message", fault.Cause);
        }
        return element;
    }

    // ------------------------------------------------------------------------------------------
    // AML
    // ------------------------------------------------------------------------------------------

    private List<XmlNode> ApplyAml(string aml, Session session, XmlDocument output)
    {
        XmlDocument request = new XmlDocument();
        try
        {
            request.LoadXml(aml);
        }
        catch (XmlException e)
        {
            throw new Fault("1", "The AML is not well-formed.", e.Message);
        }
        XmlElement root = request.DocumentElement;
        IEnumerable<XmlElement> items = root.Name == "Item" ? new[] { root } : root.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Item");
        List<XmlNode> results = new List<XmlNode>();
        lock (_Store)
        {
            foreach (XmlElement item in items.ToList())
            {
                results.AddRange(ApplyItem(item, session, null, output));
            }
        }
        return results;
    }

    private List<XmlNode> ApplyItem(XmlElement query, Session session, string parentId, XmlDocument output)
    {
        string action = query.GetAttribute("action");
        if (action == "")
        {
            action = _Loading ? "add" : "get";
        }
        switch (action)
        {
            case "get":
                List<XmlNode> found = Items(query.GetAttribute("type"))
                    .Where(item => (parentId == null || Prop(item, "source_id") == parentId) && Matches(item, query))
                    .Select(item => (XmlNode)Output(item, query, output)).ToList();
                if (found.Count == 0)
                {
                    throw new Fault("0", "No items of type " + query.GetAttribute("type") + " found.");
                }
                return found;
            case "add":
                return new List<XmlNode> { Output(Add(query, session, parentId), null, output) };
            case "update":
            case "edit":
                return Targets(query, parentId).Select(target =>
                {
                    SetProperties(target, query, session);
                    ApplyRelationships(query, session, target.GetAttribute("id"));
                    return (XmlNode)Output(target, null, output);
                }).ToList();
            case "version":
                return Targets(query, parentId).Select(target => (XmlNode)Output(Version(target, query, session), null, output)).ToList();
            case "delete":
                foreach (XmlElement target in Targets(query, parentId))
                {
                    _ById.Remove(target.GetAttribute("id"));
                    target.ParentNode.RemoveChild(target);
                }
                return new List<XmlNode>();
            case "lock":
                return Targets(query, parentId).Select(target =>
                {
                    string lockedBy = Prop(target, "locked_by_id");
                    if (!string.IsNullOrEmpty(lockedBy) && lockedBy != session.UserId)
                    {
                        throw new Fault("1", "The item is locked by another user.", "locked_by_id " + lockedBy);
                    }
                    SetProp(target, "locked_by_id", session.UserId);
                    return (XmlNode)Output(target, null, output);
                }).ToList();
            default:
                if (query.GetAttribute("type") == "Method")
                {
                    return new List<XmlNode> { ServerMethod(action, query, session, output) };
                }
                throw new Fault("1", "Unknown action '" + action + "'.");
        }
    }

    /// <summary>
    /// The server methods: NordelixCallServerAddin applies the AML of its Content property and
    /// answers with that result as text, one XML document.
    /// </summary>
    private XmlNode ServerMethod(string method, XmlElement query, Session session, XmlDocument output)
    {
        if (method != "NordelixCallServerAddin")
        {
            throw new Fault("1", "Unknown server method '" + method + "'.");
        }
        XmlDocument result = new XmlDocument();
        XmlElement root = result.CreateElement("Result");
        foreach (XmlNode node in ApplyAml(query["Content"]?.InnerText ?? "", session, result))
        {
            root.AppendChild(node);
        }
        return output.CreateTextNode(root.OuterXml);
    }

    private XmlElement Add(XmlElement query, Session session, string parentId)
    {
        string id = query.GetAttribute("id");
        if (id == "")
        {
            id = NewId();
        }
        if (_ById.ContainsKey(id))
        {
            throw new Fault("1", "An item with id " + id + " exists already.");
        }
        XmlElement item = _Store.CreateElement("Item");
        item.SetAttribute("type", query.GetAttribute("type"));
        item.SetAttribute("id", id);
        if (parentId != null)
        {
            SetProp(item, "source_id", parentId);
        }
        SetProperties(item, query, session);
        if (Prop(item, "config_id") == null)
        {
            SetProp(item, "config_id", id);
            SetProp(item, "generation", "1");
            SetProp(item, "is_current", "1");
        }
        _Store.DocumentElement.AppendChild(item);
        _ById[id] = item;
        ApplyRelationships(query, session, id);
        return item;
    }

    /// <summary>
    /// A new generation: a new id with the same config_id, generation + 1, the old one no
    /// longer current, its relationships carried over; then the request's changes.
    /// </summary>
    private XmlElement Version(XmlElement target, XmlElement query, Session session)
    {
        XmlElement copy = (XmlElement)target.CloneNode(true);
        string id = NewId();
        copy.SetAttribute("id", id);
        SetProp(copy, "generation", (int.Parse(Prop(target, "generation") ?? "1") + 1).ToString());
        SetProp(copy, "is_current", "1");
        if (copy["locked_by_id"] != null)
        {
            copy.RemoveChild(copy["locked_by_id"]);
        }
        SetProp(target, "is_current", "0");
        _Store.DocumentElement.AppendChild(copy);
        _ById[id] = copy;
        foreach (XmlElement relationship in Items(null).Where(r => Prop(r, "source_id") == target.GetAttribute("id")).ToList())
        {
            XmlElement carried = (XmlElement)relationship.CloneNode(true);
            string relationshipId = NewId();
            carried.SetAttribute("id", relationshipId);
            SetProp(carried, "source_id", id);
            SetProp(carried, "config_id", relationshipId);
            _Store.DocumentElement.AppendChild(carried);
            _ById[relationshipId] = carried;
        }
        SetProperties(copy, query, session);
        ApplyRelationships(query, session, id);
        return copy;
    }

    private void SetProperties(XmlElement item, XmlElement query, Session session)
    {
        foreach (XmlElement property in query.ChildNodes.OfType<XmlElement>())
        {
            if (property.Name == "Relationships" || property.Name == "id")
            {
                continue;
            }
            XmlElement nested = property["Item"];
            string value = nested == null ? property.InnerText : ((XmlElement)ApplyItem(nested, session, null, _Store)[0]).GetAttribute("id");
            SetProp(item, property.Name, value);
        }
    }

    private void ApplyRelationships(XmlElement query, Session session, string parentId)
    {
        foreach (XmlElement relationship in query["Relationships"]?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
        {
            ApplyItem(relationship, session, parentId, _Store);
        }
    }

    /// <summary>The items an update, version, delete or lock names: by id, idlist or where.</summary>
    private List<XmlElement> Targets(XmlElement query, string parentId)
    {
        List<XmlElement> targets = Items(query.GetAttribute("type"))
            .Where(item => (parentId == null || Prop(item, "source_id") == parentId)
                && (query.HasAttribute("id") || query.HasAttribute("idlist") || query.HasAttribute("where"))
                && IdMatches(item, query)).ToList();
        if (targets.Count == 0)
        {
            throw new Fault("1", "No " + query.GetAttribute("type") + " to " + query.GetAttribute("action") + ".", "id '" + query.GetAttribute("id") + "', where '" + query.GetAttribute("where") + "'");
        }
        return targets;
    }

    private bool IdMatches(XmlElement item, XmlElement query)
    {
        string id = item.GetAttribute("id");
        return (!query.HasAttribute("id") || query.GetAttribute("id") == id)
            && (!query.HasAttribute("idlist") || Values(query.GetAttribute("idlist")).Contains(id))
            && (!query.HasAttribute("where") || Where(item, query.GetAttribute("where")));
    }

    /// <summary>
    /// A query's criteria: id, idlist, where, property values with their conditions, an or group
    /// and Relationships. Without an id and a generation criterion only current generations match.
    /// </summary>
    private bool Matches(XmlElement item, XmlElement query)
    {
        if (query.GetAttribute("type") != item.GetAttribute("type") || !IdMatches(item, query))
        {
            return false;
        }
        if (!query.HasAttribute("id") && !query.HasAttribute("idlist") && query["generation"] == null && Prop(item, "is_current") == "0")
        {
            return false;
        }
        foreach (XmlElement criterion in query.ChildNodes.OfType<XmlElement>())
        {
            bool matches = criterion.Name == "Relationships"
                ? criterion.ChildNodes.OfType<XmlElement>().All(r => Relationships(item, r).Any())
                : criterion.Name == "or"
                    ? criterion.ChildNodes.OfType<XmlElement>().Any(c => PropertyMatches(item, c))
                    : PropertyMatches(item, criterion);
            if (!matches)
            {
                return false;
            }
        }
        return true;
    }

    private IEnumerable<XmlElement> Relationships(XmlElement item, XmlElement query)
    {
        return Items(query.GetAttribute("type")).Where(r => Prop(r, "source_id") == item.GetAttribute("id") && Matches(r, query));
    }

    private bool PropertyMatches(XmlElement item, XmlElement criterion)
    {
        string actual = Prop(item, criterion.Name);
        XmlElement nested = criterion["Item"];
        if (nested != null)
        {
            return actual != null && _ById.TryGetValue(actual, out XmlElement referenced) && Matches(referenced, nested);
        }
        string value = criterion.InnerText;
        switch (criterion.GetAttribute("condition"))
        {
            case "":
            case "eq":
                return string.Equals(actual ?? "", value, StringComparison.OrdinalIgnoreCase);
            case "ne":
                return !string.Equals(actual ?? "", value, StringComparison.OrdinalIgnoreCase);
            case "like":
                return actual != null && Regex.IsMatch(actual, "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            case "in":
                return Values(value).Contains(actual ?? "", StringComparer.OrdinalIgnoreCase);
            case "is":
                return value.Equals("null", StringComparison.OrdinalIgnoreCase) ? string.IsNullOrEmpty(actual) : string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
            case "is not":
                return value.Equals("null", StringComparison.OrdinalIgnoreCase) ? !string.IsNullOrEmpty(actual) : !string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
            default:
                throw new Fault("1", "Unknown condition '" + criterion.GetAttribute("condition") + "'.");
        }
    }

    /// <summary>The where clauses the project sends: "[Type].prop in ('a','b')" and "prop='a'".</summary>
    private bool Where(XmlElement item, string where)
    {
        Match clause = Regex.Match(where, @"^\s*(?:\[[^\]]+\]\.)?(\w+)\s*(=|\bin\b)\s*(.+?)\s*$", RegexOptions.IgnoreCase);
        if (!clause.Success)
        {
            throw new Fault("1", "Unsupported where clause.", where);
        }
        string actual = Prop(item, clause.Groups[1].Value) ?? "";
        return Values(clause.Groups[3].Value.Trim('(', ')')).Contains(actual, StringComparer.OrdinalIgnoreCase);
    }

    private static List<string> Values(string list)
    {
        return list.Split(',').Select(v => v.Trim().Trim('\'', '"')).ToList();
    }

    /// <summary>
    /// An item as the answer holds it: its selected properties (all without a select); a
    /// property that references an item carries its type and keyed_name, and holds the item itself
    /// when the query asked for it with a nested Item or "prop(*)".
    /// </summary>
    private XmlElement Output(XmlElement item, XmlElement query, XmlDocument output)
    {
        XmlElement result = output.CreateElement("Item");
        result.SetAttribute("type", item.GetAttribute("type"));
        result.SetAttribute("id", item.GetAttribute("id"));
        Dictionary<string, bool> select = null;
        if (query != null && query.GetAttribute("select") != "")
        {
            select = query.GetAttribute("select").Split(',').Select(s => s.Trim())
                .GroupBy(s => s.Replace("(*)", "")).ToDictionary(g => g.Key, g => g.Any(s => s.EndsWith("(*)")));
        }
        List<XmlElement> properties = item.ChildNodes.OfType<XmlElement>().ToList();
        if (item["keyed_name"] == null)
        {
            properties.Add(_Store.CreateElement("keyed_name"));
            properties[properties.Count - 1].InnerText = KeyedName(item);
        }
        foreach (XmlElement property in properties)
        {
            if (property.Name == "password" || (select != null && !select.ContainsKey(property.Name)))
            {
                continue;
            }
            XmlElement copy = (XmlElement)result.AppendChild(output.CreateElement(property.Name));
            XmlElement nested = query?[property.Name]?["Item"];
            if (_ById.TryGetValue(property.InnerText, out XmlElement referenced) && property.Name != "config_id")
            {
                copy.SetAttribute("type", referenced.GetAttribute("type"));
                copy.SetAttribute("keyed_name", KeyedName(referenced));
                if (nested != null || (select != null && select[property.Name]))
                {
                    copy.AppendChild(Output(referenced, nested, output));
                    continue;
                }
            }
            copy.InnerText = property.InnerText;
        }
        foreach (XmlElement relationshipQuery in query?["Relationships"]?.ChildNodes.OfType<XmlElement>() ?? Enumerable.Empty<XmlElement>())
        {
            XmlElement relationships = result["Relationships"] ?? (XmlElement)result.AppendChild(output.CreateElement("Relationships"));
            foreach (XmlElement relationship in Relationships(item, relationshipQuery))
            {
                relationships.AppendChild(Output(relationship, relationshipQuery, output));
            }
        }
        return result;
    }

    private static string KeyedName(XmlElement item)
    {
        if (item.GetAttribute("type") == "File")
        {
            return Prop(item, "filename");
        }
        return Prop(item, "keyed_name") ?? Prop(item, "item_number") ?? Prop(item, "name") ?? Prop(item, "login_name") ?? item.GetAttribute("id");
    }

    private IEnumerable<XmlElement> Items(string type)
    {
        return _Store.DocumentElement.ChildNodes.OfType<XmlElement>().Where(i => type == null || i.GetAttribute("type") == type);
    }

    private static string Prop(XmlElement item, string name)
    {
        return name == "id" ? item.GetAttribute("id") : item[name]?.InnerText;
    }

    private void SetProp(XmlElement item, string name, string value)
    {
        (item[name] ?? (XmlElement)item.AppendChild(item.OwnerDocument.CreateElement(name))).InnerText = value;
    }

    private static string NewId()
    {
        return Guid.NewGuid().ToString("N").ToUpperInvariant();
    }
}
