// Runs the built client with mono, as a user does, against the stand-in of stubs/ImageService,
// and reads the one JSON object it prints and its exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

/// <summary>A stand-in service on a free loopback port, with its own data file and forty invite codes.</summary>
public class Service : IDisposable
{
    /// <summary>
    /// Found once per test run by walking up from the test binary's folder until a folder holding
    /// src/SkillImageClient.csproj appears; both the service and the client executables are located
    /// relative to it.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// Each Service gets its own data file, so accounts, request keys and jobs never mix between
    /// instances. Start reuses this path after Stop, and the service reloads the file, so a
    /// restarted service keeps its accounts and requests. Tests also read this file directly to
    /// check hashes and stored request keys.
    /// </summary>
    public readonly string Data = Path.Combine(Path.GetTempPath(), "image-service-" + Guid.NewGuid().ToString("N") + ".json");
    public readonly int Port;
    readonly int delay;
    /// <summary>
    /// Counter behind NextCode. Start registers only code1 to code40, so the 41st call gives
    /// "code41", which the service refuses as an invalid code. Every test that activates on a
    /// shared service must take its own code, because a code activated on another device is
    /// refused.
    /// </summary>
    int codes;
    Process process;

    public Service(int delay)
    {
        this.delay = delay;
        // Binding port 0 lets the system pick a free loopback port. The probe is stopped at once
        // so the service process can listen on that number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The constructor starts the service, so a Service is ready to answer as soon as it is
        // built.
        Start();
    }

    public string Url => "http://127.0.0.1:" + Port;
    public string NextCode() => "code" + Interlocked.Increment(ref codes);

    public void Start()
    {
        // Registers "poor" with 1 credit and code1 to code40 with 20 credits each. The delay, in
        // seconds, is how long a job stays running before the service finishes it. On a restart
        // the service keeps accounts already in the data file rather than resetting them to these
        // credits.
        var args = new[] { Path.Combine(Root, "stubs/ImageService/bin/Debug/net48/ImageService.exe"), "--port", Port.ToString(), "--data", Data, "--delay", delay.ToString(), "--invite", "poor:1" }
            .Concat(Enumerable.Range(1, 40).SelectMany(i => new[] { "--invite", "code" + i + ":20" }));
        process = Process.Start(new ProcessStartInfo("mono", args) { RedirectStandardOutput = true });
        process.StandardOutput.ReadLine(); // "listening on ..." once it answers
    }

    /// <summary>
    /// WaitForExit makes sure the process is gone before the test goes on, so a client run right
    /// after a Stop finds nothing listening. The data file stays on disk for a later Start.
    /// </summary>
    public void Stop() { process.Kill(); process.WaitForExit(); }
    public void Dispose() => Stop();

    /// <summary>
    /// If no parent folder holds the project file, GetDirectoryName eventually gives null and
    /// Path.Combine throws, so the static Root fails to initialize.
    /// </summary>
    static string FindRoot()
    {
        string d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "src", "SkillImageClient.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }
}

/// <summary>
/// A class fixture shared by every test in ClientTests. Quick finishes jobs on the first poll
/// (delay 0). Slow keeps them running for 2 seconds, so tests can see a job that is still running.
/// </summary>
public class Services : IDisposable
{
    public readonly Service Quick = new Service(0), Slow = new Service(2);
    public void Dispose() { Quick.Dispose(); Slow.Dispose(); }
}

public class ClientTests : IClassFixture<Services>
{
    readonly Service quick, slow;
    /// <summary>
    /// xUnit builds a new ClientTests for each test, so every test gets its own temporary folder.
    /// The relative paths it passes, such as "st" and "art/cover.png", resolve inside that folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("client-").FullName;

    public ClientTests(Services services)
    {
        quick = services.Quick;
        slow = services.Slow;
        // Every test that passes --prompt-file prompt.txt reads this UTF-8 file.
        File.WriteAllText(Path.Combine(dir, "prompt.txt"), "一只猫坐在窗台上");
    }

    /// <summary>Runs the client in the test's folder with stdin as its input.</summary>
    (int Exit, JsonNode Out) Run(string stdin, params string[] args)
    {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(Service.Root, "src/bin/Debug/net48/SkillImageClient.exe"));
        foreach (string a in args) info.ArgumentList.Add(a);
        using var p = Process.Start(info);
        // Stdin carries the invite code for activate. Other commands get an empty line, because
        // null becomes "".
        p.StandardInput.WriteLine(stdin ?? "");
        // Closing stdin gives the client end-of-input instead of leaving it waiting for more.
        p.StandardInput.Close();
        // Stderr is drained in the background so the client cannot block on a full error pipe
        // while stdout is being read.
        _ = p.StandardError.ReadToEndAsync();
        // Reading stdout to the end before WaitForExit keeps the client from stalling on a full
        // output pipe.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // The client must print its whole result as exactly one non-empty line. RemoveEmptyEntries
        // drops the empty piece after the trailing newline, so "{...}\n" counts as one line.
        Assert.Single(output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        return (p.ExitCode, JsonNode.Parse(output));
    }

    string At(string name) => Path.Combine(dir, name);
    /// <summary>
    /// Reads the request record the client writes beside an output. For example, --out
    /// art/cover.png gives art/cover.request.json.
    /// </summary>
    JsonNode Record(string name) => JsonNode.Parse(File.ReadAllText(At(name)));

    [Fact]
    public void No_command_prints_usage_and_bad_arguments_give_errors()
    {
        // With no command and empty input, the client exits 0 and prints usage text naming
        // generate.
        var usage = Run(null);
        Assert.Equal(0, usage.Exit);
        Assert.Contains("generate", (string)usage.Out["usage"]);
        Assert.Equal("1.0.1", (string)Run(null, "version").Out["version"]);
        // An unknown command, and a stray argument after status, both give exit 1 with status
        // "error".
        foreach (var args in new[] { new[] { "paint" }, new[] { "status", "state-dir" } })
        {
            var r = Run(null, args);
            Assert.Equal(1, r.Exit);
            Assert.Equal("error", (string)r.Out["status"]);
        }
    }

    [Fact]
    public void Activate_binds_a_good_code_and_refuses_a_bad_one()
    {
        // The stub answers an unknown code with 403 and its message. The client passes that
        // message through and writes no credential file.
        var bad = Run("no-such-code", "activate", "--service", quick.Url, "--state-dir", "st");
        Assert.Equal((1, "邀请码无效。"), (bad.Exit, (string)bad.Out["message"]));
        Assert.False(File.Exists(At("st/credential.bin")));
        // A trailing slash on the service address is accepted, and the address is reported without
        // it, equal to quick.Url. The balance of 20 is the credit given to each codeN.
        var good = Run(quick.NextCode(), "activate", "--service", quick.Url + "/", "--state-dir", "st");
        Assert.Equal(("activated", quick.Url, 20), ((string)good.Out["status"], (string)good.Out["service"], (int)good.Out["balance"]));
        Assert.True(File.Exists(At("st/credential.bin")));
    }

    [Fact]
    public void Activate_refuses_plain_http_off_this_machine_and_a_service_path()
    {
        // One address is plain HTTP to another host; the other is loopback but has a path. Both
        // are refused with the same message.
        foreach (string url in new[] { "http://example.com", quick.Url + "/v1" })
        {
            var r = Run(quick.NextCode(), "activate", "--service", url, "--state-dir", "st");
            Assert.Equal((1, "服务地址必须是HTTPS站点根地址；仅本机测试允许HTTP。"), (r.Exit, (string)r.Out["message"]));
        }
        Assert.False(File.Exists(At("st/credential.bin")));
    }

    [Fact]
    public void Status_and_models_show_the_account_once_activated()
    {
        Assert.StartsWith("尚未激活", (string)Run(null, "status", "--state-dir", "st").Out["message"]);
        Run(quick.NextCode(), "activate", "--service", quick.Url, "--state-dir", "st");
        foreach (string command in new[] { "status", "models" })
        {
            var r = Run(null, command, "--state-dir", "st");
            // Both commands report the account's 20 credits and the stub's fixed model name.
            Assert.Equal((0, 20, "stand-in-image"), (r.Exit, (int)r.Out["balance"], (string)r.Out["model"]));
        }
    }

    [Fact]
    public void Generate_downloads_files_whose_hashes_match_the_service()
    {
        Run(quick.NextCode(), "activate", "--service", quick.Url, "--state-dir", "st");
        // With count 2 and --out art/cover.png, the files land as art/cover-01.png and
        // art/cover-02.png, as checked below.
        string[] generate = { "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--count", "2", "--size", "64x48", "--out", "art/cover.png" };
        // A dry run reports dry_run and creates neither the output folder nor anything in it.
        Assert.Equal("dry_run", (string)Run(null, [.. generate, "--dry-run"]).Out["status"]);
        Assert.False(Directory.Exists(At("art")));
        // Without --approved the client exits 1 and leaves no request record.
        Assert.Equal(1, Run(null, generate).Exit);
        Assert.False(File.Exists(At("art/cover.request.json")));

        var r = Run(null, [.. generate, "--approved", "--wait", "10"]);
        Assert.Equal("downloaded", (string)r.Out["status"]);
        // Expected hashes come straight from the service's data file under jobs[job_id].files. The
        // stub renders one blank PNG and gives every file its hash, so the check proves the
        // downloaded bytes equal the served image.
        var job = JsonNode.Parse(File.ReadAllText(quick.Data))["jobs"][(string)r.Out["job_id"]];
        for (int i = 0; i < 2; i++)
            Assert.Equal((string)job["files"][i]["sha256"], Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(At($"art/cover-0{i + 1}.png")))));
        Assert.Equal("downloaded", (string)Record("art/cover.request.json")["status"]);

        // A second run to the same output is refused, because the output or its record already
        // exists.
        var again = Run(null, [.. generate, "--approved"]);
        Assert.Equal(1, again.Exit);
        Assert.StartsWith("输出或任务记录已存在", (string)again.Out["message"]);
    }

    [Fact]
    public void Generate_refuses_a_missing_prompt_a_count_over_four_and_no_output()
    {
        // None of these runs activates first, yet each gets its argument error, so these checks
        // come before any credential is needed.
        var cases = new[]
        {
            (new[] { "--prompt-file", "missing.txt", "--out", "a.png" }, "请提供UTF-8提示词文件 --prompt-file。"),
            (new[] { "--prompt-file", "prompt.txt", "--count", "5", "--out", "a.png" }, "每次可生成1至4张。"),
            (new[] { "--prompt-file", "prompt.txt" }, "请提供 --out 输出文件名。"),
        };
        foreach (var (args, message) in cases)
        {
            var r = Run(null, ["generate", "--state-dir", "st", "--approved", .. args]);
            Assert.Equal((1, message), (r.Exit, (string)r.Out["message"]));
        }
    }

    [Fact]
    public void Edit_needs_reference_images_and_generate_refuses_them()
    {
        Run(quick.NextCode(), "activate", "--service", quick.Url, "--state-dir", "st");
        // Ref.png is 256 zero bytes, not a valid image. The stub reads only count and size from a
        // job body, so the edit still succeeds.
        File.WriteAllBytes(At("ref.png"), new byte[256]);
        string[] common = { "--state-dir", "st", "--prompt-file", "prompt.txt", "--size", "32x32", "--approved", "--wait", "10" };
        // The same reference image may be given twice.
        var r = Run(null, ["edit", .. common, "--image", "ref.png", "--image", "ref.png", "--out", "edit.png"]);
        Assert.Equal("downloaded", (string)r.Out["status"]);
        Assert.True(File.Exists(At("edit.png")));
        Assert.Equal("编辑需要至少一张 --image 参考图。", (string)Run(null, ["edit", .. common, "--out", "none.png"]).Out["message"]);
        Assert.Equal("有参考图时请使用 edit。", (string)Run(null, ["generate", .. common, "--image", "ref.png", "--out", "one.png"]).Out["message"]);
    }

    [Fact]
    public void A_running_job_is_saved_and_resume_downloads_it_later()
    {
        Run(slow.NextCode(), "activate", "--service", slow.Url, "--state-dir", "st");
        // With --wait 0 the client returns right after submitting. On Slow the job is still
        // running for 2 seconds, so both the answer and the record say running.
        var r = Run(null, "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--size", "64x48", "--out", "later.png", "--approved", "--wait", "0");
        Assert.Equal(("running", "running"), ((string)r.Out["status"], (string)Record("later.request.json")["status"]));
        var done = Run(null, "resume", "--state-dir", "st", "--record", "later.request.json", "--wait", "10");
        Assert.Equal("downloaded", (string)done.Out["status"]);
        Assert.True(File.Exists(At("later.png")));
        // A resume after the download reports the file as already_downloaded instead of fetching
        // it again.
        Assert.True((bool)Run(null, "resume", "--state-dir", "st", "--record", "later.request.json").Out["files"][0]["already_downloaded"]);
    }

    [Fact]
    public void A_failed_job_reports_its_error_code()
    {
        Run(quick.NextCode(), "activate", "--service", quick.Url, "--state-dir", "st");
        // "huge" is not WIDTHxHEIGHT. The stub accepts the job, then fails it with invalid_size on
        // the first poll, and the client reports both the failed status and the code.
        var r = Run(null, "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--size", "huge", "--out", "bad.png", "--approved", "--wait", "10");
        Assert.Equal(("failed", "invalid_size"), ((string)r.Out["status"], (string)r.Out["error_code"]));
    }

    [Fact]
    public void Resume_finds_a_job_by_request_key_and_refuses_unknown_keys_and_other_services()
    {
        Run(slow.NextCode(), "activate", "--service", slow.Url, "--state-dir", "st");
        var sent = Run(null, "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--size", "64x48", "--out", "lost.png", "--approved");
        var record = Record("lost.request.json").AsObject();
        // Without job_id, resume must find the job by its request key through GET v1/requests/ID.
        record.Remove("job_id");
        File.WriteAllText(At("lost.request.json"), record.ToJsonString());
        // The service never saw this fresh key and answers 404, which resume reports as
        // not_submitted with exit 0.
        record["request_key"] = Guid.NewGuid().ToString("N");
        File.WriteAllText(At("unknown.request.json"), record.ToJsonString());
        // A record naming another service is refused, because the local credential belongs to
        // Slow.
        record["service"] = "https://elsewhere.example";
        File.WriteAllText(At("foreign.request.json"), record.ToJsonString());

        var unknown = Run(null, "resume", "--state-dir", "st", "--record", "unknown.request.json");
        Assert.Equal((0, "not_submitted"), (unknown.Exit, (string)unknown.Out["status"]));
        Assert.Equal("任务所属服务与本机授权不同。", (string)Run(null, "resume", "--state-dir", "st", "--record", "foreign.request.json").Out["message"]);
        var found = Run(null, "resume", "--state-dir", "st", "--record", "lost.request.json", "--wait", "10");
        Assert.Equal(("downloaded", (string)sent.Out["job_id"]), ((string)found.Out["status"], (string)found.Out["job_id"]));
    }

    [Fact]
    public void Retry_resubmits_a_record_the_stopped_service_never_got_with_the_same_key()
    {
        // A private service, so it can be stopped without disturbing the shared fixture. The using
        // statement stops it at the end.
        using var own = new Service(0);
        string code = own.NextCode();
        Run(code, "activate", "--service", own.Url, "--state-dir", "st");
        // With nothing listening, generate gets no response, exits 1 and leaves the record in
        // needs_lookup.
        own.Stop();
        var offline = Run(null, "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--size", "64x48", "--out", "offline.png", "--approved");
        Assert.Equal((1, "needs_lookup"), (offline.Exit, (string)Record("offline.request.json")["status"]));
        Assert.StartsWith("无法取得服务响应", (string)offline.Out["message"]);
        string key = (string)Record("offline.request.json")["request_key"];
        own.Start();
        string[] retry = { "retry", "--state-dir", "st", "--record", "offline.request.json" };
        // After the restart the service has no entry for this key, so a lookup gives
        // not_submitted.
        Assert.Equal("not_submitted", (string)Run(null, "resume", "--state-dir", "st", "--record", "offline.request.json").Out["status"]);
        // Retry, like generate, needs --approved before it sends anything.
        Assert.Equal(1, Run(null, retry).Exit);

        var r = Run(null, [.. retry, "--approved", "--wait", "10"]);
        Assert.Equal("downloaded", (string)r.Out["status"]);
        Assert.Equal(key, (string)Record("offline.request.json")["request_key"]);
        // The stub stores requests under code + "/" + key, so this proves the retry reused the
        // record's original key.
        Assert.Equal((string)r.Out["job_id"], (string)JsonNode.Parse(File.ReadAllText(own.Data))["requests"][code + "/" + key]);

        // Sending the same key again finds the stored request: the stub answers the existing job
        // and charges nothing. The balance is therefore 20 − 1 = 19, one credit for the single
        // default image.
        var polled = Run(null, [.. retry, "--approved"]);
        Assert.Equal((string)r.Out["job_id"], (string)polled.Out["job_id"]);
        Assert.Equal(19, (int)Run(null, "status", "--state-dir", "st").Out["balance"]);
    }

    [Fact]
    public void A_job_beyond_the_credits_left_leaves_the_record_rejected()
    {
        // "poor" holds 1 credit. A count of 2 exceeds it, so the stub answers 402
        // insufficient_balance and the client marks the record rejected with that code.
        Run("poor", "activate", "--service", quick.Url, "--state-dir", "st");
        var r = Run(null, "generate", "--state-dir", "st", "--prompt-file", "prompt.txt", "--count", "2", "--out", "poor.png", "--approved");
        Assert.Equal(1, r.Exit);
        var record = Record("poor.request.json");
        Assert.Equal(("rejected", "insufficient_balance"), ((string)record["status"], (string)record["last_error_code"]));
    }

    [Fact]
    public void Logout_removes_the_credential()
    {
        Run(quick.NextCode(), "activate", "--service", quick.Url, "--state-dir", "st");
        // Logout removes the local credential file, after which status reports not activated
        // again.
        Assert.Equal("local_authorization_removed", (string)Run(null, "logout", "--state-dir", "st").Out["status"]);
        Assert.False(File.Exists(At("st/credential.bin")));
        Assert.StartsWith("尚未激活", (string)Run(null, "status", "--state-dir", "st").Out["message"]);
    }
}
