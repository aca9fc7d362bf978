/*
 * Parses a command and its --flags, then activates the machine, queries the account, or submits
 * and follows a paid image job against a JSON HTTP service. Generate writes a .request.json record
 * next to the output before sending anything, and it rewrites that record after every step. Resume
 * and Retry reload the record and look the job up by its request key instead of submitting again.
 * Every job submission carries that key as an Idempotency-Key header, and Poll then Download
 * finish the path by waiting on the job and saving hash-checked files. Flags and the state
 * directory are static and are set once in Main before any command runs; each result or error goes
 * to stdout as one JSON object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal class SkillImageClient
{
    /// <summary>
    /// Carries the HTTP status and the service's error code from an error response, so callers can
    /// tell a definite 4xx rejection or a request_not_found answer from an outcome that must be
    /// looked up later; Main shows its message to the user.
    /// </summary>
    private class ServiceProblem : Exception
    {
        public int Status;
        public string Code;

        public ServiceProblem(string message, int status, string code)
            : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    private const string Version = "1.0.1";
    /// <summary>
    /// The limits are raised above the serializer defaults so that up to four base64 reference
    /// images of 8 MB each fit in one request body.
    /// </summary>
    private static JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 100 * 1024 * 1024, RecursionLimit = 100 };
    /// <summary>
    /// Main replaces this path and credentialPath together when --state-dir is given, so both must
    /// be read only after argument parsing.
    /// </summary>
    private static string privateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "private", "skill-image-service");
    private static string credentialPath = Path.Combine(privateDir, "credential.bin");
    private static string command;
    private static string defaultService = "https://image-service.example";
    /// <summary>
    /// Each flag name maps to every value given for it, in order; repeated --image flags depend on
    /// this, while Get takes only the last value.
    /// </summary>
    private static Dictionary<string, List<string>> flags = new Dictionary<string, List<string>>();

    /// <summary>
    /// For example, --count 2 --count 3 yields "3", and a flag given without a value holds "true".
    /// </summary>
    private static string Get(string key, string fallback = null) { return flags.ContainsKey(key) ? flags[key][flags[key].Count - 1] : fallback; }
    private static bool Has(string key) { return flags.ContainsKey(key); }
    /// <summary>
    /// Reads --wait as 0 to 900 seconds; the submitting commands call it before sending, and Poll
    /// again when it starts.
    /// </summary>
    private static int Wait() { int wait; if (!int.TryParse(Get("wait", "0"), out wait) || wait < 0 || wait > 900) throw new Exception("--wait 应为0至900秒。"); return wait; }
    /// <summary>
    /// Casts without checking, so a response that is not a JSON object throws InvalidCastException,
    /// which Main reports only with its generic message.
    /// </summary>
    private static Dictionary<string, object> Dict(object o) { return (Dictionary<string, object>)o; }
    /// <summary>
    /// Missing keys and null values both give the fallback; numbers and booleans are turned into
    /// text by Convert.ToString.
    /// </summary>
    private static string Str(Dictionary<string, object> d, string key, string fallback = "") { return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : fallback; }
    private static void Emit(object o) { Console.WriteLine(json.Serialize(o)); }

    private static Dictionary<string, object> ReadJson(string p) { return Dict(json.DeserializeObject(File.ReadAllText(p, Encoding.UTF8))); }
    /// <summary>
    /// Writes to a uniquely named temporary file first, so a failed write never truncates the
    /// existing record; File.Move does not overwrite on .NET Framework, hence the delete before it.
    /// </summary>
    private static void SaveJson(string p, object o)
    {
        string temp = p + ".tmp-" + Guid.NewGuid().ToString("N");
        File.WriteAllText(temp, json.Serialize(o), new UTF8Encoding(false));
        if (File.Exists(p)) File.Delete(p);
        File.Move(temp, p);
    }

    private static string ServiceUrl(string value)
    {
        Uri u;
        if (!Uri.TryCreate(value, UriKind.Absolute, out u) || !string.IsNullOrEmpty(u.UserInfo) || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment) || u.AbsolutePath != "/" || !(u.Scheme == "https" || (u.Scheme == "http" && u.IsLoopback))) throw new Exception("服务地址必须是HTTPS站点根地址；仅本机测试允许HTTP。");
        // Trimming the slash lets callers append paths such as "/v1/jobs" without producing a
        // double slash.
        return value.TrimEnd('/');
    }

    private static Dictionary<string, object> Credentials()
    {
        if (!File.Exists(credentialPath)) throw new Exception("尚未激活。请使用 activate 并按提示输入管理员发放的邀请码。");
        // DPAPI ties the blob to the current Windows user, so a file copied from another account
        // fails to decrypt. Any failure, including bad JSON, becomes the same re-activate message.
        try { return Dict(json.DeserializeObject(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(credentialPath), null, DataProtectionScope.CurrentUser)))); }
        catch { throw new Exception("无法读取本机授权，请重新激活；不要复制其他电脑的授权文件。"); }
    }

    /// <summary>
    /// Sends one request with an optional JSON body and returns the parsed response body; redirects
    /// are not followed and both timeouts are 30 seconds.
    /// </summary>
    private static object Request(string service, string path, string method, object body, string token, string requestKey = null)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(service + path);
        req.Method = method;
        req.AllowAutoRedirect = false;
        req.Timeout = 30000;
        req.ReadWriteTimeout = 30000;
        req.UserAgent = "SkillImageClient/" + Version;
        req.Accept = "application/json";
        if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
        // Only job submissions pass a key, so the service can recognise a repeated submission from
        // the same record.
        if (requestKey != null) req.Headers["Idempotency-Key"] = requestKey;
        try
        {
            if (body != null)
            {
                byte[] b = Encoding.UTF8.GetBytes(json.Serialize(body));
                req.ContentType = "application/json";
                req.ContentLength = b.Length;
                using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return json.DeserializeObject(r.ReadToEnd());
        }
        catch (WebException e)
        {
            // An HTTP error with a readable JSON body becomes ServiceProblem, carrying the status
            // and the body's "error" field. It is rethrown past the catch-all below, while any
            // unreadable body becomes a plain Exception.
            if (e.Response != null)
            {
                using (HttpWebResponse resp = (HttpWebResponse)e.Response)
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    try
                    {
                        Dictionary<string, object> d = Dict(json.DeserializeObject(r.ReadToEnd()));
                        throw new ServiceProblem(Str(d, "message", "服务暂时无法完成请求。"), (int)resp.StatusCode, Str(d, "error", ""));
                    }
                    catch (ServiceProblem) { throw; }
                    catch { throw new Exception("服务返回了无法读取的响应，请联系管理员。"); }
                }
            }
            // With no response at all, for example on a timeout or a refused connection, it is
            // unknown whether a job was created, so the message points to resume.
            throw new Exception("无法取得服务响应。若已提交任务，请使用 resume 查询原任务，不要重复生成。");
        }
    }

    private static void Activate()
    {
        string service = ServiceUrl(Get("service", defaultService));
        Directory.CreateDirectory(privateDir);
        string deviceFile = Path.Combine(privateDir, "device-id.txt");
        // The device id is created once and reused, so reactivating the same machine sends the
        // same id.
        if (!File.Exists(deviceFile)) File.WriteAllText(deviceFile, Guid.NewGuid().ToString("N"));
        Console.Error.Write("请输入管理员发放的邀请码：");
        // The invite code is read from stdin after a prompt on stderr, so stdout carries only the
        // JSON result.
        string input = Console.ReadLine();
        Dictionary<string, object> r = Dict(Request(service, "/v1/activate", "POST", new { code = input, device = File.ReadAllText(deviceFile).Trim() }, null));
        Dictionary<string, object> cred = new Dictionary<string, object> { { "service", service }, { "token", r["token"] } };
        // Stores the normalized service root with the token, replacing any earlier credential;
        // every later command takes both the service and the token from here, not from flags.
        File.WriteAllBytes(credentialPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(cred)), null, DataProtectionScope.CurrentUser));
        Emit(new { status = "activated", service = service, balance = r["balance"], model = r["model"] });
    }

    private static string Sha(byte[] bytes)
    {
        // Gives 64 lowercase hex characters, which Download compares as text with the service's
        // sha256 field.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Builds the job body from flags. command must already be set, because it becomes the
    /// operation and decides whether reference images are required or refused.
    /// </summary>
    private static Dictionary<string, object> Payload()
    {
        string promptFile = Get("prompt-file");
        if (string.IsNullOrEmpty(promptFile) || !File.Exists(promptFile)) throw new Exception("请提供UTF-8提示词文件 --prompt-file。");
        string prompt = File.ReadAllText(promptFile, Encoding.UTF8);
        // The limit counts UTF-16 code units of the decoded text, not bytes.
        if (prompt.Length < 1 || prompt.Length > 16000) throw new Exception("提示词长度应为1至16000字。");
        int count;
        // A missing --count means 1; values such as 0, 5 or non-numeric text are refused.
        if (!int.TryParse(Get("count", "1"), out count) || count < 1 || count > 4) throw new Exception("每次可生成1至4张。");
        List<object> images = new List<object>();
        if (flags.ContainsKey("image"))
        {
            foreach (string img in flags["image"])
            {
                string path = Path.GetFullPath(img);
                byte[] bytes = File.ReadAllBytes(path);
                // The check applies to each raw file; the base64 text in the body is about a third
                // larger.
                if (bytes.Length > 8 * 1024 * 1024) throw new Exception("每张参考图不能超过8MB。");
                images.Add(new { data = Convert.ToBase64String(bytes) });
            }
        }
        if (command == "edit" && images.Count == 0) throw new Exception("编辑需要至少一张 --image 参考图。");
        if (command == "generate" && images.Count > 0) throw new Exception("有参考图时请使用 edit。");
        return new Dictionary<string, object>
        {
            { "operation", command }, { "prompt", prompt }, { "size", Get("size", "1536x1024") },
            { "quality", Get("quality", "medium") }, { "count", count }, { "images", images }
        };
    }

    private static void Generate()
    {
        // Validation, the dry-run exit, approval and credentials all come before any file is
        // created.
        Dictionary<string, object> payload = Payload();
        string outArg = Get("out");
        if (string.IsNullOrEmpty(outArg)) throw new Exception("请提供 --out 输出文件名。");
        string output = Path.GetFullPath(outArg);
        string dir = Path.GetDirectoryName(output), stem = Path.GetFileNameWithoutExtension(output);
        // The record sits beside the output, so --out art/cover.png gives art/cover.request.json;
        // its absence is what allows a new submission.
        string record = Path.Combine(dir, stem + ".request.json");
        if (Has("dry-run"))
        {
            // Returns without reading credentials or sending anything, and reports image_requests
            // as 0.
            Emit(new { status = "dry_run", operation = command, size = payload["size"], quality = payload["quality"], count = payload["count"], output = output, image_requests = 0 });
            return;
        }
        if (!Has("approved")) throw new Exception("素材方案确认后才能生成；确认后使用 --approved。");
        Wait();
        Dictionary<string, object> cred = Credentials();
        Directory.CreateDirectory(dir);
        if (File.Exists(output) || File.Exists(record)) throw new Exception("输出或任务记录已存在。请用 resume 查询；若服务器确认没有此任务且已获重试授权，可用 retry --record 原记录 --approved 恢复，不要删除记录。");
        int count = Convert.ToInt32(payload["count"]);
        for (int i = 1; i <= count; i++)
        {
            // One image keeps the stem and several get numbered suffixes, so count 3 checks
            // cover-01 through cover-03, with every extension Download may write.
            foreach (string ext in new[] { "png", "jpg", "webp" })
                if (File.Exists(Path.Combine(dir, stem + (count == 1 ? "" : "-" + i.ToString("00")) + "." + ext))) throw new Exception("候选图片文件已存在，请使用新的版本名。");
        }
        Dictionary<string, object> r = new Dictionary<string, object>
        {
            { "service", cred["service"] }, { "request_key", Guid.NewGuid().ToString("N") }, { "payload", payload },
            { "output", output }, { "status", "prepared" }, { "created", DateTime.UtcNow.ToString("o") }
        };
        // FileMode.CreateNew fails if another run created the record after the existence check, so
        // two runs cannot share one record.
        using (FileStream fs = new FileStream(record, FileMode.CreateNew, FileAccess.Write))
        {
            byte[] b = Encoding.UTF8.GetBytes(json.Serialize(r));
            fs.Write(b, 0, b.Length);
        }
        try
        {
            // The record is marked submitted before the POST, so a crash mid-request leaves a
            // record that must be looked up by its request key.
            r["status"] = "submitted";
            SaveJson(record, r);
            Dictionary<string, object> res = Dict(Request(Str(cred, "service"), "/v1/jobs", "POST", payload, Str(cred, "token"), Str(r, "request_key")));
            r["job_id"] = res["id"];
            r["status"] = res["status"];
            SaveJson(record, r);
            Poll(cred, r, record);
        }
        catch (ServiceProblem e)
        {
            // A 4xx before any job id was stored marks the record rejected; a status below 400, a
            // 5xx, or an error after the id was saved means the job may exist. For example, a 402
            // on submit gives rejected, while a 503 gives needs_lookup.
            r["status"] = r.ContainsKey("job_id") || e.Status < 400 || e.Status >= 500 ? "needs_lookup" : "rejected";
            r["last_error_code"] = e.Code;
            SaveJson(record, r);
            throw;
        }
        catch
        {
            // Network and parsing failures also leave needs_lookup, and the exception still
            // reaches Main.
            r["status"] = "needs_lookup";
            SaveJson(record, r);
            throw;
        }
    }

    /// <summary>
    /// Never submits: without a job id it asks the service which job the request key produced,
    /// stores that id, and then polls.
    /// </summary>
    private static void Resume()
    {
        string record = Get("record");
        if (string.IsNullOrEmpty(record) || !File.Exists(record)) throw new Exception("请提供原任务记录 --record。");
        Dictionary<string, object> cred = Credentials();
        Dictionary<string, object> r = ReadJson(record);
        // A record from another service is refused, because its request key would be looked up
        // where it was never sent.
        if (Str(r, "service") != Str(cred, "service")) throw new Exception("任务所属服务与本机授权不同。");
        if (!r.ContainsKey("job_id"))
        {
            Dictionary<string, object> found;
            try
            {
                found = Dict(Request(Str(cred, "service"), "/v1/requests/" + Str(r, "request_key"), "GET", null, Str(cred, "token")));
            }
            catch (ServiceProblem e)
            {
                // Only this exact status and code prove the job was never received; any other
                // error is rethrown.
                if (e.Status == 404 && e.Code == "request_not_found")
                {
                    Emit(new { status = "not_submitted", record = Path.GetFullPath(record), error_code = e.Code, message = "服务器确认未接收此记录。若用户已授权重试，可用 retry --record 原记录 --approved 恢复；不要删除记录。" });
                    return;
                }
                throw;
            }
            r["job_id"] = found["id"];
            SaveJson(record, r);
        }
        Poll(cred, r, record);
    }

    private static void Retry()
    {
        // Approval is checked before any file or credential is read, since this path may submit a
        // new paid job.
        if (!Has("approved")) throw new Exception("重试可能产生生图费用；用户明确授权后使用 retry --record 原记录 --approved。");
        Wait();
        string record = Get("record");
        if (string.IsNullOrEmpty(record) || !File.Exists(record)) throw new Exception("请提供原任务记录 --record。");
        Dictionary<string, object> cred = Credentials();
        Dictionary<string, object> r = ReadJson(record);
        if (Str(r, "service") != Str(cred, "service")) throw new Exception("任务所属服务与本机授权不同。");
        // A stored job id means the job exists, so it is only polled and never resubmitted.
        if (r.ContainsKey("job_id"))
        {
            Poll(cred, r, record);
            return;
        }
        Dictionary<string, object> res;
        try
        {
            res = Dict(Request(Str(cred, "service"), "/v1/requests/" + Str(r, "request_key"), "GET", null, Str(cred, "token")));
        }
        catch (ServiceProblem e)
        {
            if (e.Status != 404 || e.Code != "request_not_found") throw;
            Dictionary<string, object> payload = Dict(r["payload"]);
            int count = Convert.ToInt32(payload["count"]);
            // The count read back from disk is held to the same 1 to 4 range that Payload enforces
            // before it drives the file checks.
            if (count < 1 || count > 4) throw new Exception("原记录图片数量无效。");
            string output = Path.GetFullPath(Str(r, "output")), dir = Path.GetDirectoryName(output), stem = Path.GetFileNameWithoutExtension(output);
            if (File.Exists(output)) throw new Exception("输出图片已存在，未重新提交。");
            for (int i = 1; i <= count; i++)
            {
                // Every extension Download may write is checked for each candidate name.
                foreach (string ext in new[] { "png", "jpg", "webp" })
                    if (File.Exists(Path.Combine(dir, stem + (count == 1 ? "" : "-" + i.ToString("00")) + "." + ext))) throw new Exception("候选图片已存在，未重新提交。");
            }
            r["status"] = "submitted";
            SaveJson(record, r);
            try
            {
                // The original request key is sent again rather than a new one, with the stored
                // payload unchanged.
                res = Dict(Request(Str(cred, "service"), "/v1/jobs", "POST", payload, Str(cred, "token"), Str(r, "request_key")));
            }
            catch
            {
                r["status"] = "needs_lookup";
                SaveJson(record, r);
                throw;
            }
        }
        r["job_id"] = res["id"];
        r["status"] = res["status"];
        SaveJson(record, r);
        Poll(cred, r, record);
    }

    /// <summary>
    /// Fetches the job at least once and saves its status each time. It downloads on success, or
    /// stops on failed, unknown, or when --wait runs out; --wait 0 gives a single check, and --wait
    /// 10 gives about six checks two seconds apart.
    /// </summary>
    private static void Poll(Dictionary<string, object> cred, Dictionary<string, object> record, string recordPath)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(Wait());
        while (true)
        {
            Dictionary<string, object> job = Dict(Request(Str(cred, "service"), "/v1/jobs/" + Str(record, "job_id"), "GET", null, Str(cred, "token")));
            string status = Str(job, "status");
            record["status"] = status;
            SaveJson(recordPath, record);
            if (status == "succeeded") { Download(cred, record, recordPath, job); return; }
            if (status == "failed" || status == "unknown" || DateTime.UtcNow >= until)
            {
                Emit(new { status = status, job_id = record["job_id"], record = Path.GetFullPath(recordPath), error_code = Str(job, "error_code"), message = status == "unknown" ? "结果不明，请联系管理员核对，不要重新生成。" : status == "failed" ? "生成未完成，请先检查任务原因。" : "任务已保存，稍后使用 resume 查询。" });
                return;
            }
            System.Threading.Thread.Sleep(2000);
        }
    }

    /// <summary>
    /// Names files the way Generate checks candidates, with the extension taken from the reported
    /// format. A file already present with a matching hash counts as done, so rerunning resume
    /// completes an interrupted download.
    /// </summary>
    private static void Download(Dictionary<string, object> cred, Dictionary<string, object> record, string recordPath, Dictionary<string, object> job)
    {
        object[] files = (object[])job["files"];
        string output = Str(record, "output"), dir = Path.GetDirectoryName(output), stem = Path.GetFileNameWithoutExtension(output);
        List<object> saved = new List<object>();
        for (int i = 0; i < files.Length; i++)
        {
            Dictionary<string, object> f = Dict(files[i]);
            string format = Str(f, "format");
            if (format != "png" && format != "jpeg" && format != "webp") throw new Exception("服务返回了不支持的图片格式。");
            string ext = format == "jpeg" ? "jpg" : format;
            string path = Path.Combine(dir, stem + (files.Length == 1 ? "" : "-" + (i + 1).ToString("00")) + "." + ext);
            if (File.Exists(path))
            {
                if (Sha(File.ReadAllBytes(path)) == Str(f, "sha256")) { saved.Add(new { path = path, already_downloaded = true }); continue; }
                throw new Exception("同名图片已存在且内容不同，未覆盖。");
            }
            // The file index comes from the service's entry, not from the loop position.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Str(cred, "service") + "/v1/jobs/" + Str(job, "id") + "/files/" + Str(f, "index"));
            req.Headers["Authorization"] = "Bearer " + Str(cred, "token");
            req.AllowAutoRedirect = false;
            req.Timeout = 30000;
            byte[] bytes;
            using (WebResponse resp = req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buffer = new byte[65536];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, n);
                    // Aborts once more than 20 MB has been buffered, checked after each chunk of
                    // up to 64 KB.
                    if (ms.Length > 20 * 1024 * 1024) throw new Exception("图片超过下载上限。");
                }
                bytes = ms.ToArray();
            }
            // The hash is checked before anything is written, so a mismatch leaves no file behind.
            if (Sha(bytes) != Str(f, "sha256")) throw new Exception("图片校验失败，未保存；可稍后继续下载原任务。");
            using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write)) fs.Write(bytes, 0, bytes.Length);
            saved.Add(new { path = path, width = f["width"], height = f["height"], has_alpha = f["has_alpha"] });
        }
        // The record becomes downloaded only after every file is saved; a failure midway leaves
        // the status Poll wrote.
        record["status"] = "downloaded";
        record["files"] = saved;
        SaveJson(recordPath, record);
        Emit(new { status = "downloaded", job_id = job["id"], files = saved, record = Path.GetFullPath(recordPath) });
    }

    /// <summary>
    /// Returns 0 on success and 1 on any error. Messages are shown only for ServiceProblem and
    /// plain Exception, which carry this program's own text, and every other exception type gets a
    /// generic message.
    /// </summary>
    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        // Enables TLS 1.2 for all calls, which .NET Framework 4.5 does not use by default.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        try
        {
            if (args.Length == 0) { Emit(new { usage = "activate | status | generate | edit | resume | retry | logout | version", service = defaultService }); return 0; }
            command = args[0];
            for (int i = 1; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) throw new Exception("参数格式不正确。");
                string key = args[i].Substring(2);
                // A flag followed by another flag, or by nothing, takes "true", so "--approved
                // --out a.png" sets approved to "true" and out to "a.png"; a value starting with
                // "--" cannot be passed.
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                if (!flags.ContainsKey(key)) flags[key] = new List<string>();
                flags[key].Add(value);
            }
            // Applied after all flags are parsed and before any command reads the credential path.
            if (Has("state-dir")) { privateDir = Path.GetFullPath(Get("state-dir")); credentialPath = Path.Combine(privateDir, "credential.bin"); }
            // status and models both return /v1/me as received, while logout deletes only the
            // credential and leaves the device id and job records in place.
            if (command == "version") Emit(new { version = Version, runtime = "Windows .NET Framework" });
            else if (command == "activate") Activate();
            else if (command == "status" || command == "models") { Dictionary<string, object> cred = Credentials(); Emit(Request(Str(cred, "service"), "/v1/me", "GET", null, Str(cred, "token"))); }
            else if (command == "generate" || command == "edit") Generate();
            else if (command == "resume") Resume();
            else if (command == "retry") Retry();
            else if (command == "logout") { if (File.Exists(credentialPath)) File.Delete(credentialPath); Emit(new { status = "local_authorization_removed" }); }
            else throw new Exception("未知命令。");
            return 0;
        }
        catch (Exception e) { Emit(new { status = "error", message = e is ServiceProblem || e.GetType() == typeof(Exception) ? e.Message : "操作失败，请检查文件和本机环境；未显示凭据或原始响应。" }); return 1; }
    }
}
