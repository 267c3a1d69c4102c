/*
 * Wraps a JSON-over-HTTPS catalog service behind a locked, synchronous session client. Login
 * stores a bearer token and user, LoadCatalog fetches and checks products and their images, and
 * Save sends a whole-catalog snapshot tagged with the last known revision. Every public operation
 * holds one lock and passes through Request, which adds the token, enforces size limits and turns
 * HTTP and network failures into CloudException. An unconfirmed save is kept as a pending body so
 * that a later Save can resend it unchanged before anything newer is sent. Logout clears all
 * session state even when the server call fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Roi;

/// <summary>Small synchronous HTTPS client for the ROI product cloud.</summary>
public sealed class CloudClient {
    public const string DefaultBaseUrl = "https://roi-cloud.example/roi-api/v1";
    /// <summary>
    /// Shared cap for request bodies, response bodies and JSON length: 64 × 1024 × 1024 =
    /// 67,108,864 bytes.
    /// </summary>
    private const int MaxBytes = 64 * 1024 * 1024;
    private readonly Uri baseUri;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 32 };
    /// <summary>
    /// Guards token, User, Catalog, Revision and the pending fields, so the public operations run
    /// one at a time on a client.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Null means logged out, and RequireLogin checks for that.
    /// </summary>
    private string token;
    /// <summary>
    /// Full PUT body of a save the server has not confirmed, with its baseRevision and requestId;
    /// resending it repeats exactly the same request.
    /// </summary>
    private string pendingBody;
    /// <summary>
    /// Snapshot JSON without request metadata, so Save can tell whether the caller's new input
    /// matches the pending save.
    /// </summary>
    private string pendingContent;

    public sealed class UserWire {
        public string id;
        public string username;
        public string displayName;
        public string role;
        public bool mustChangePassword;
    }

    public sealed class SessionReply {
        public string token;
        public string expiresAt;
        public UserWire user;
    }

    public sealed class UserReply { public UserWire user; }
    public sealed class SaveReply { public long revision; }
    public sealed class ErrorReply { public string code; public string error; }
    public sealed class CatalogWire {
        public long revision;
        public ProductWire[] products;
        public Dictionary<string, string> images;
    }
    public sealed class Snapshot {
        public ProductWire[] products;
        public SortedDictionary<string, string> images;
    }
    public sealed class ProductWire {
        public string id, name, groupName, shop, port, imageId, notes;
        public int sourceRow;
        public double price, cost, preRefund, hourRefund, postRefund, fee;
        /// <summary>
        /// Turns missing strings from the wire into empty strings; Id stays as sent, so LoadCatalog
        /// can reject products without one.
        /// </summary>
        public Product ToProduct() {
            return new Product {
                Id=id, Name=name??"", GroupName=groupName??"", Shop=shop??"", Port=port??"",
                ImageId=imageId??"", Notes=notes??"", SourceRow=sourceRow,
                Price=price, Cost=cost, PreRefund=preRefund, HourRefund=hourRefund,
                PostRefund=postRefund, Fee=fee
            };
        }
        /// <summary>
        /// Only shop, port, imageId and notes are defaulted to empty here; id, name and groupName
        /// are copied as they are.
        /// </summary>
        public static ProductWire FromProduct(Product p) {
            return new ProductWire {
                id=p.Id, name=p.Name, groupName=p.GroupName, shop=p.Shop??"", port=p.Port??"",
                imageId=p.ImageId??"", notes=p.Notes??"", sourceRow=p.SourceRow, price=p.Price,
                cost=p.Cost, preRefund=p.PreRefund, hourRefund=p.HourRefund,
                postRefund=p.PostRefund, fee=p.Fee
            };
        }
    }

    public CloudUser User { get; private set; }
    public Catalog Catalog { get; private set; }
    public long Revision { get; private set; }
    public string BaseUrl { get { return baseUri.AbsoluteUri.TrimEnd('/'); } }

    /// <summary>
    /// Accepts only an absolute URL with no user info, query or fragment, using HTTPS, or plain
    /// HTTP to a loopback host.
    /// </summary>
    public CloudClient(string baseUrl = DefaultBaseUrl) {
        Uri parsed;
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out parsed) ||
            parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0 ||
            (parsed.Scheme != Uri.UriSchemeHttps &&
             !(parsed.Scheme==Uri.UriSchemeHttp && parsed.IsLoopback)))
            throw new ArgumentException("服务地址必须使用 HTTPS。只有本机测试允许 HTTP。");
        // Ensures a trailing slash so relative paths append. A base ending in /v1 becomes /v1/,
        // and new Uri(base, "catalog") then gives /v1/catalog instead of replacing v1.
        baseUri = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/");
        // This is a process-wide setting, so it also applies to other HttpWebRequest users in the
        // same process.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    }

    public void Login(string username, string password) {
        lock (sync) {
            // A second login on the same client must be preceded by Logout.
            if (token != null) throw new InvalidOperationException("请先退出当前账号。");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new ArgumentException("请填写账号和密码。");
            var reply = json.Deserialize<SessionReply>(Request("POST", "session",
                json.Serialize(new { username = username.Trim(), password }), false));
            // The token later goes into an Authorization header, so it must be 1–4096 characters
            // of printable ASCII with no spaces or control characters.
            if (reply==null || string.IsNullOrEmpty(reply.token) || reply.token.Length > 4096 ||
                reply.token.Any(c => c <= ' ' || c >= 127)) throw InvalidReply();
            User=ParseUser(reply.user); token=reply.token;
            // The new session starts with no loaded catalog and no pending save.
            Catalog=null; Revision=0; pendingBody=pendingContent=null;
        }
    }

    public Catalog LoadCatalog() {
        lock (sync) {
            RequireReady();
            // Loading would replace Catalog and Revision, and a later Save would then build on the
            // new revision without ever sending the unconfirmed input.
            if (pendingBody != null)
                throw new InvalidOperationException("还有未确认的保存，请先重试保存；重新加载会丢失待保存输入。");
            var reply = json.Deserialize<CatalogWire>(Request("GET", "catalog", null, true));
            if (reply==null || reply.revision<0 || reply.products==null || reply.images==null)
                throw InvalidReply();
            var catalog=new Catalog();
            foreach (var wire in reply.products) {
                if (wire==null) throw InvalidReply();
                var p=wire.ToProduct();
                // Each product must have an id, a non-negative source row and pass Validate; one
                // bad product rejects the whole reply.
                if (p.Id==null || p.Id.Length==0 || p.SourceRow<0 || p.Validate()!=null)
                    throw InvalidReply();
                catalog.Products.Add(p);
            }
            // Duplicate product ids make the reply invalid.
            if (catalog.Products.Select(p => p.Id).Distinct().Count() != catalog.Products.Count)
                throw InvalidReply();
            // Only images referenced by a product are copied, and each one must be present and
            // non-empty in the reply; other entries in reply.images are ignored.
            var images=new HashSet<string>(
                catalog.Products.Select(p=>p.ImageId).Where(id=>id!=null && id.Length>0));
            foreach (var id in images) {
                string data;
                if (!reply.images.TryGetValue(id,out data) || data==null || data.Length==0)
                    throw InvalidReply();
                catalog.Images.Add(id,data);
            }
            // State is committed only after every check passes, so a rejected reply leaves the
            // previous catalog and revision in place.
            Revision=reply.revision; Catalog=catalog; return catalog;
        }
    }

    public void Save(Catalog catalog) {
        lock (sync) {
            RequireReady();
            // Saving needs a loaded catalog because Revision, the base revision of the save, comes
            // from the last load or save.
            if (Catalog==null) throw new InvalidOperationException("请先加载当前账号的商品库。");
            var snapshot=MakeSnapshot(catalog);
            var content=json.Serialize(snapshot);
            // A pending save is resent first with its original requestId. If it fails, the
            // exception propagates and the new input is not sent. If it succeeds and the content
            // matches, nothing more is needed; otherwise a new body is built on the revision that
            // was just confirmed.
            if (pendingBody != null) {
                bool sameInput=pendingContent==content;
                SendPending();
                if (sameInput) { Catalog=catalog; return; }  // Already confirmed.
            }
            pendingContent=content;
            // The fresh requestId is kept inside pendingBody, so any retry of this save reuses it.
            pendingBody=json.Serialize(new {
                baseRevision=Revision, requestId=Guid.NewGuid().ToString(),
                products=snapshot.products, images=snapshot.images
            });
            SendPending();
            Catalog=catalog;
        }
    }
    private void SendPending() {
        try {
            var reply=json.Deserialize<SaveReply>(Request("PUT","catalog",pendingBody,true));
            // A confirmed save must move the revision forward; for example, with Revision 1 a
            // reply of 1 or less is rejected and the pending body stays for a retry.
            if (reply==null || reply.revision<=Revision) throw InvalidReply();
            Revision=reply.revision; pendingBody=pendingContent=null;
        } catch (CloudException ex) {
            // Oversized or malformed requests cannot succeed by retrying the same body.
            if (ex.StatusCode==400 || ex.StatusCode==413 || ex.StatusCode==422)
                pendingBody = pendingContent = null;
            throw;
        }
    }

    /// <summary>
    /// Needs only a login, not RequireReady, because a user flagged to change the password must
    /// still be able to do it.
    /// </summary>
    public void ChangePassword(string currentPassword, string newPassword) {
        lock (sync) {
            RequireLogin();
            if (string.IsNullOrEmpty(currentPassword))
                throw new ArgumentException("请填写当前密码。");
            // The new password must be 10–128 characters and differ from the current one.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 10 || newPassword.Length > 128)
                throw new ArgumentException("新密码须为 10–128 个字符。");
            if (newPassword==currentPassword)
                throw new ArgumentException("新密码不能与当前密码相同。");
            var reply=json.Deserialize<UserReply>(Request("POST","password",
                json.Serialize(new { currentPassword, newPassword }),true));
            if (reply==null) throw InvalidReply();
            var user=ParseUser(reply.user);
            // The reply must describe the same user and no longer require a password change.
            if (user.Id!=User.Id || user.MustChangePassword) throw InvalidReply();
            User=user;
        }
    }

    public void Logout() {
        lock (sync) {
            // The finally block clears local state even when the DELETE fails or the session is
            // already gone.
            try { if (token != null) Request("DELETE", "session", null, true); }
            finally { token=null; User=null; Catalog=null; pendingBody=pendingContent=null; Revision=0; }
        }
    }

    private void RequireLogin() {
        // Uses status 401 and a code like a server reply, so callers can handle a local check the
        // same way.
        if (token==null || User==null) throw new CloudException("请先登录账号。", 401, "login_required");
    }

    private void RequireReady() {
        RequireLogin();
        if (User.MustChangePassword) throw new CloudException("首次登录请先修改密码。", 403, "password_change_required");
    }

    private static CloudException InvalidReply() {
        // Status 0 marks a failure found on the client rather than an HTTP status.
        return new CloudException("服务器返回的数据不完整，请稍后重试。", 0, "invalid_response");
    }

    /// <summary>
    /// Only the roles "customer" and "admin" are accepted; a missing display name falls back to the
    /// username.
    /// </summary>
    private static CloudUser ParseUser(UserWire user) {
        if (user==null || string.IsNullOrEmpty(user.id) || string.IsNullOrEmpty(user.username) ||
            (user.role!="customer" && user.role!="admin")) throw InvalidReply();
        return new CloudUser{Id=user.id, Username=user.username, DisplayName=user.displayName??user.username,
            Role=user.role, MustChangePassword=user.mustChangePassword};
    }

    /// <summary>
    /// Checks the caller's catalog with the same rules LoadCatalog applies to server data, but
    /// raises ArgumentException because the fault is in local input.
    /// </summary>
    private static Snapshot MakeSnapshot(Catalog catalog) {
        if (catalog==null) throw new ArgumentNullException("catalog");
        if (catalog.Products.Any(p => p==null || string.IsNullOrEmpty(p.Id) || p.SourceRow<0 || p.Validate()!=null) ||
            catalog.Products.Select(p => p.Id).Distinct().Count() != catalog.Products.Count)
            throw new ArgumentException("商品数据尚未填写完整，请检查名称和数值。");
        var ids=new HashSet<string>(
            catalog.Products.Select(p=>p.ImageId).Where(id=>id!=null && id.Length>0));
        // Ordinal sorting gives a fixed image order in the serialized snapshot, so identical input
        // always serializes to identical content for the pending comparison in Save.
        var images=new SortedDictionary<string,string>(StringComparer.Ordinal);
        foreach (var id in ids) {
            string data; if (!catalog.Images.TryGetValue(id,out data) || data==null || data.Length==0)
                throw new ArgumentException("商品图片数据缺失，请重新添加图片。");
            images.Add(id,data);
        }
        return new Snapshot { products=catalog.Products.Select(ProductWire.FromProduct).ToArray(), images=images };
    }

    /// <summary>
    /// Size checking happens before any connection is made; an authorized call re-checks the login,
    /// so a request never goes out without a token.
    /// </summary>
    private string Request(string method, string path, string body, bool authorize) {
        byte[] data = body == null ? null : Encoding.UTF8.GetBytes(body);
        if (data != null && data.Length > MaxBytes)
            throw new CloudException("商品和图片总量超过 64 MB，请使用更小的图片。", 413, "body_too_large");
        var request = (HttpWebRequest)WebRequest.Create(new Uri(baseUri, path));
        // Redirects are not followed, so the bearer token is only ever sent to the configured base
        // address.
        request.Method = method; request.AllowAutoRedirect = false;
        request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        request.Accept = "application/json"; request.UserAgent = "SyviZa/1.0";
        request.UseDefaultCredentials = false;
        if (authorize) {
            RequireLogin();
            request.Headers[HttpRequestHeader.Authorization]="Bearer "+token;
        }
        try {
            if (data != null) {
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = data.Length;
                using (var stream=request.GetRequestStream()) { stream.Write(data, 0, data.Length); }
            }
            using (var response=(HttpWebResponse)request.GetResponse()) {
                // Any status of 300 or above that reaches this point is treated as a blocked
                // redirect. The CloudException is not a WebException, so it passes the catch below
                // unchanged.
                if ((int)response.StatusCode >= 300)
                    throw new CloudException("服务地址发生跳转，已停止连接。请联系管理员。",
                        (int)response.StatusCode, "redirect_blocked");
                return ReadResponse(response);
            }
        } catch (WebException ex) {
            var response=ex.Response as HttpWebResponse;
            if (response!=null) {
                using (response) {
                    int status=(int)response.StatusCode; string code="server_error";
                    // The error body only supplies the code; failures reading or parsing it are
                    // ignored, and the code stays "server_error".
                    try {
                        var error=json.Deserialize<ErrorReply>(ReadResponse(response));
                        if (error!=null && !string.IsNullOrEmpty(error.code)) code=error.code;
                    } catch (Exception) {}
                    string message =
                        status==401 ? (authorize ? "登录已过期或账号已停用，请退出后重新登录。当前输入仍保留。"
                                                : "账号或密码不正确，或账号已停用。") :
                        status==403 ? "当前账号无权执行此操作；首次登录请先修改密码。" :
                        status==409 ? "云端商品数据已被另一处修改。当前输入仍保留，请导出备份后退出并重新登录，避免覆盖云端数据。" :
                        status==413 ? "商品和图片总量超过服务器限制，请使用更小的图片。" :
                        status==429 ? "操作过于频繁，请稍后重试。" :
                        status==400 || status==422 ? "提交内容不符合要求，请检查账号、密码或商品数据。" :
                        "服务器暂时不可用，请稍后重试。当前输入仍保留。";
                    throw new CloudException(message, status, code);
                }
            }
            // Failures with no HTTP response get status 0, and certificate or TLS failures get
            // their own message.
            string net = ex.Status==WebExceptionStatus.TrustFailure ||
                ex.Status==WebExceptionStatus.SecureChannelFailure ?
                "HTTPS 安全连接失败，请检查电脑时间或联系管理员。" :
                "无法连接服务器或请求超时，请检查网络后重试。当前输入仍保留。";
            throw new CloudException(net, 0, "network_error");
        } finally {
            // Wipes the encoded body, which can hold passwords, once the request is finished,
            // whether it succeeded or failed.
            if (data != null) Array.Clear(data, 0, data.Length);
        }
    }

    private static string ReadResponse(HttpWebResponse response) {
        // ContentLength is -1 when unknown, so the read loop also checks size; a body that would
        // pass 67,108,864 bytes is rejected partway through.
        if (response.ContentLength>MaxBytes) throw InvalidReply();
        using (var stream=response.GetResponseStream())
        using (var output=new MemoryStream()) {
            var buffer=new byte[8192]; int n;
            while ((n=stream.Read(buffer,0,buffer.Length))>0) {
                if (output.Length+n>MaxBytes) throw InvalidReply();
                output.Write(buffer,0,n);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }

    /// <summary>Loopback-only self test with two separate test accounts.</summary>
    public static void SelfTest(string baseUrl, string userA, string passwordA, string userB, string passwordB) {
        // Runs only against a loopback server with two different accounts, which must start with
        // empty catalogs.
        if (!new Uri(baseUrl).IsLoopback || userA==userB)
            throw new ArgumentException("自测仅允许本机独立测试账号。");
        var a=new CloudClient(baseUrl); var b=new CloudClient(baseUrl);
        // A second session for account A keeps the revision-0 catalog, so it can later try a stale
        // save.
        var staleA=new CloudClient(baseUrl);
        try {
            a.Login(userA,passwordA); b.Login(userB,passwordB);
            if (a.User.MustChangePassword) { a.ChangePassword(passwordA,passwordA+"-changed"); passwordA+="-changed"; }
            if (b.User.MustChangePassword) { b.ChangePassword(passwordB,passwordB+"-changed"); passwordB+="-changed"; }
            var catalogA=a.LoadCatalog(); var catalogB=b.LoadCatalog();
            if (catalogA.Products.Count!=0 || catalogB.Products.Count!=0)
                throw new Exception("自测需要空白账号，已停止。");
            staleA.Login(userA,passwordA);
            var staleCatalog=staleA.LoadCatalog();
            var p=new Product{ Id=Guid.NewGuid().ToString(), Name="独立 SKU", GroupName="账号 A 测试商品", Price=30, Cost=10 };
            catalogA.Products.Add(p); a.Save(catalogA);
            if (a.Revision!=1 || a.LoadCatalog().Products.Count!=1 || b.LoadCatalog().Products.Count!=0)
                throw new Exception("账号数据隔离或保存失败。");
            // A save that can never be accepted must not permanently wedge this
            // client: stop resending it, preserve the user's fix as the next save.
            string oldName=p.Name; p.Name=new string('x',1000);
            bool rejected=false;
            try { a.Save(catalogA); } catch (CloudException oversized) { rejected=oversized.StatusCode==400; }
            if (!rejected) throw new Exception("服务端未拒绝超长商品名。");
            p.Name=oldName; a.Save(catalogA);
            if (a.Revision!=2) throw new Exception("修正输入后仍无法保存。");

            bool conflicted=false;
            // staleA still sends base revision 0 and should get 409. Because 409 keeps its pending
            // body, the next Save resends that same body.
            try { staleA.Save(staleCatalog); } catch (CloudException ex) { conflicted=ex.StatusCode==409; }
            if (!conflicted || staleA.Revision!=0) throw new Exception("版本冲突校验失败。");
            a.ChangePassword(passwordA,passwordA+"-again");
            bool revoked=false;
            // After A's password change, that resent body should be refused with 401, showing the
            // old session was revoked.
            try { staleA.Save(staleCatalog); } catch (CloudException ex) { revoked=ex.StatusCode==401; }
            if (!revoked) throw new Exception("修改密码后未撤销旧会话。");
        } finally {
            // Each client is logged out even if the test fails; errors from logout are ignored so
            // the original failure is still reported.
            foreach (var client in new[]{a,b,staleA}) try { client.Logout(); } catch (Exception) {}
        }
    }
}
