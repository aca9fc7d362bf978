/*
 * Stand-in for the real image service, which is a paid renderer with its own sign-in and can't be
 * had here. It answers the JSON HTTP calls that src/SkillImageClient.cs makes, on 127.0.0.1 only:
 * invite codes given at start carry credits, a job costs one credit per image, and a finished job
 * serves blank PNG images of the requested size. Accounts, request keys and jobs are kept in the
 * --data file, so a restart keeps them.
 * Start: ImageService.exe --port 8765 --data FILE --invite CODE:CREDITS [--invite ...] [--delay SECONDS]
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal class ImageService
{
    /// <summary>Becomes the JSON error answer {error, message} with its HTTP status.</summary>
    private class Problem : Exception
    {
        public int Status;
        public string Code;

        public Problem(int status, string code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    private static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024 };
    private const string Model = "stand-in-image";
    private static string dataPath;
    private static int delay;
    /// <summary>Holds "accounts" by invite code, "requests" by account and request key, and "jobs" by id.</summary>
    private static Dictionary<string, object> data;

    private static Dictionary<string, object> Dict(object o) { return (Dictionary<string, object>)o; }
    private static Dictionary<string, object> Part(string name) { return Dict(data[name]); }
    private static string Str(Dictionary<string, object> d, string key) { return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : ""; }

    private static void Save()
    {
        File.WriteAllText(dataPath + ".tmp", json.Serialize(data), new UTF8Encoding(false));
        if (File.Exists(dataPath)) File.Delete(dataPath);
        File.Move(dataPath + ".tmp", dataPath);
    }

    private static string Sha(byte[] bytes)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Blank(int width, int height)
    {
        using (Bitmap b = new Bitmap(width, height, PixelFormat.Format32bppArgb))
        using (MemoryStream ms = new MemoryStream())
        {
            b.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Ends a running job once its delay has passed: a size that is not WIDTHxHEIGHT within 1 to
    /// 4096 fails it, else one blank image is rendered and kept, with its hash, for every file.
    /// </summary>
    private static void Advance(Dictionary<string, object> job)
    {
        if (Str(job, "status") != "running" || DateTime.UtcNow.Ticks < Convert.ToInt64(job["ready"])) return;
        string[] size = Str(job, "size").Split('x');
        int w = 0, h = 0;
        if (size.Length != 2 || !int.TryParse(size[0], out w) || !int.TryParse(size[1], out h) || w < 1 || h < 1 || w > 4096 || h > 4096)
        {
            job["status"] = "failed";
            job["error_code"] = "invalid_size";
        }
        else
        {
            List<object> files = new List<object>();
            byte[] png = Blank(w, h);
            string sha = Sha(png), base64 = Convert.ToBase64String(png);
            for (int i = 1; i <= Convert.ToInt32(job["count"]); i++)
                files.Add(new Dictionary<string, object> { { "index", i }, { "format", "png" }, { "width", w }, { "height", h }, { "has_alpha", true }, { "sha256", sha }, { "data", base64 } });
            job["files"] = files;
            job["status"] = "succeeded";
        }
        Save();
    }

    private static Dictionary<string, object> Account(HttpListenerRequest req)
    {
        string auth = req.Headers["Authorization"] ?? "";
        foreach (KeyValuePair<string, object> a in Part("accounts"))
            if (Str(Dict(a.Value), "token") != "" && auth == "Bearer " + Str(Dict(a.Value), "token")) return Dict(a.Value);
        throw new Problem(401, "unauthorized", "未授权，请重新激活。");
    }

    private static Dictionary<string, object> Job(Dictionary<string, object> account, string id)
    {
        if (!Part("jobs").ContainsKey(id) || Str(Dict(Part("jobs")[id]), "account") != Str(account, "code")) throw new Problem(404, "job_not_found", "任务不存在。");
        Dictionary<string, object> job = Dict(Part("jobs")[id]);
        Advance(job);
        return job;
    }

    /// <summary>Answers one call: a JSON object, or the PNG bytes of a file.</summary>
    private static object Answer(HttpListenerRequest req, string body)
    {
        // The route names the path with its ids replaced, e.g. "GET v1/jobs/ID/files/N".
        string[] segments = req.Url.AbsolutePath.Trim('/').Split('/');
        string[] shape = (string[])segments.Clone();
        if (shape.Length > 2) shape[2] = "ID";
        if (shape.Length > 4) shape[4] = "N";
        string route = req.HttpMethod + " " + string.Join("/", shape);
        if (route == "POST v1/activate")
        {
            Dictionary<string, object> b = Dict(json.DeserializeObject(body));
            string code = Str(b, "code").Trim(), device = Str(b, "device");
            if (code == "" || !Part("accounts").ContainsKey(code)) throw new Problem(403, "invalid_code", "邀请码无效。");
            Dictionary<string, object> a = Dict(Part("accounts")[code]);
            if (Str(a, "device") != "" && Str(a, "device") != device) throw new Problem(403, "code_in_use", "邀请码已在其他设备上激活。");
            a["device"] = device;
            a["token"] = Guid.NewGuid().ToString("N");
            Save();
            return new { token = a["token"], balance = a["balance"], model = Model };
        }
        Dictionary<string, object> account = Account(req);
        if (route == "GET v1/me") return new { balance = account["balance"], model = Model };
        if (route == "POST v1/jobs" || route == "GET v1/requests/ID")
        {
            // A key already seen answers its job again and charges nothing.
            string scoped = Str(account, "code") + "/" + (route == "POST v1/jobs" ? req.Headers["Idempotency-Key"] : segments[2]);
            if (route == "POST v1/jobs" && !Part("requests").ContainsKey(scoped))
            {
                Dictionary<string, object> b = Dict(json.DeserializeObject(body));
                int count = Convert.ToInt32(b["count"]), balance = Convert.ToInt32(account["balance"]);
                if (count > balance) throw new Problem(402, "insufficient_balance", "额度不足，请联系管理员。");
                account["balance"] = balance - count;
                string id = Guid.NewGuid().ToString("N");
                Part("jobs")[id] = new Dictionary<string, object> { { "id", id }, { "account", account["code"] }, { "size", Str(b, "size") }, { "count", count }, { "status", "running" }, { "ready", DateTime.UtcNow.AddSeconds(delay).Ticks } };
                Part("requests")[scoped] = id;
                Save();
            }
            if (!Part("requests").ContainsKey(scoped)) throw new Problem(404, "request_not_found", "服务器未收到此请求。");
            Dictionary<string, object> job = Job(account, Str(Part("requests"), scoped));
            return new { id = job["id"], status = job["status"] };
        }
        if (route == "GET v1/jobs/ID")
        {
            Dictionary<string, object> job = Job(account, segments[2]);
            List<object> files = new List<object>();
            if (job.ContainsKey("files"))
                foreach (object f in (System.Collections.IEnumerable)job["files"])
                {
                    Dictionary<string, object> entry = new Dictionary<string, object>(Dict(f));
                    entry.Remove("data");
                    files.Add(entry);
                }
            return new { id = job["id"], status = job["status"], error_code = job.ContainsKey("error_code") ? job["error_code"] : null, files = files };
        }
        if (route == "GET v1/jobs/ID/files/N")
        {
            Dictionary<string, object> job = Job(account, segments[2]);
            if (job.ContainsKey("files"))
                foreach (object f in (System.Collections.IEnumerable)job["files"])
                    if (Str(Dict(f), "index") == segments[4]) return Convert.FromBase64String(Str(Dict(f), "data"));
            throw new Problem(404, "file_not_found", "图片不存在。");
        }
        throw new Problem(404, "not_found", "接口不存在。");
    }

    private static int Main(string[] args)
    {
        int port = 8765;
        List<string> invites = new List<string>();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") dataPath = Path.GetFullPath(args[i + 1]);
            else if (args[i] == "--invite") invites.Add(args[i + 1]);
            else if (args[i] == "--delay") delay = int.Parse(args[i + 1]);
        }
        if (dataPath == null) { Console.Error.WriteLine("usage: ImageService.exe --port PORT --data FILE --invite CODE:CREDITS [--invite ...] [--delay SECONDS]"); return 1; }
        data = File.Exists(dataPath) ? Dict(json.DeserializeObject(File.ReadAllText(dataPath, Encoding.UTF8))) : new Dictionary<string, object>();
        foreach (string part in new[] { "accounts", "requests", "jobs" }) if (!data.ContainsKey(part)) data[part] = new Dictionary<string, object>();
        // A code already in the data keeps its account; a new one starts with its credits.
        foreach (string invite in invites)
        {
            string[] codeAndCredits = invite.Split(new[] { ':' }, 2);
            if (!Part("accounts").ContainsKey(codeAndCredits[0])) Part("accounts")[codeAndCredits[0]] = new Dictionary<string, object> { { "code", codeAndCredits[0] }, { "balance", codeAndCredits.Length > 1 ? int.Parse(codeAndCredits[1]) : 0 } };
        }
        Save();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            byte[] bytes;
            try
            {
                string body;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                object answer = Answer(ctx.Request, body);
                bytes = answer as byte[];
                ctx.Response.ContentType = bytes != null ? "image/png" : "application/json";
                if (bytes == null) bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
            }
            catch (Exception e)
            {
                Problem problem = e as Problem ?? new Problem(400, "bad_request", "请求无法处理。");
                ctx.Response.StatusCode = problem.Status;
                ctx.Response.ContentType = "application/json";
                bytes = Encoding.UTF8.GetBytes(json.Serialize(new { error = problem.Code, message = problem.Message }));
            }
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
