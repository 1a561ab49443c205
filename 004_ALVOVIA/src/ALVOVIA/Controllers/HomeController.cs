/*
 * The signing page for a signed-in user: the files to sign with their filters and paging, the
 * token's slots and PIN login, and the batch controls (start, pause, resume, reset). Starting a
 * batch configures the shared SignRequestBuilder (keywords, positioning, optional stamp image with
 * the signer's name below it) and queues the selected ids for the download worker; the workers
 * report progress through the hub.
 */
using ALVOVIA.Models;
using ALVOVIA.Utilities;
using ALVOVIA.ViewModels;
using Application;
using Application.Common.Contracts;
using Application.Services;
using Application.Storages;
using Application.Workers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

namespace ALVOVIA.Controllers;

/// <summary>
/// Every action first passes the API token check, and each POST action ends by redirecting to Index
/// with a one-time message in TempData. TokenLogin puts the token session in the session store and
/// saves the slot, PIN, vendor and mechanisms, which Resume uses later to log in again before
/// unpausing. Index lists slots only while no session is stored. StartSign turns away an empty
/// selection, a missing session or the same id set sent again within a minute, and only then sets
/// up the builder and queues the work.
/// </summary>
public class HomeController : Controller
{
    /// <summary>
    /// The system-key group that Index loads to fill the status filter.
    /// </summary>
    private const string FileStatusKey = "FileStatus";
    /// <summary>
    /// How long an identical StartSign selection is refused after the first request.
    /// </summary>
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMinutes(1);

    private readonly IIdentityService _identityService;
    private readonly ICommonService _commonService;
    private readonly IAlvoviaFileService _fileService;
    private readonly IPkcs11Service _pkcs11Service;
    private readonly ISignSessionStore _sessionStore;
    private readonly IUsbPinStorage _pinStorage;
    private readonly IJobManager _jobManager;
    private readonly IPauseCoordinator _pauseCoordinator;
    private readonly IRequestCacheService _requestCache;
    private readonly SignRequestBuilder _signRequestBuilder;
    private readonly SignUnderText _signUnderText;
    private readonly SignOffsetOptions _signConfig;

    public HomeController(IIdentityService identityService, ICommonService commonService, IAlvoviaFileService fileService,
        IPkcs11Service pkcs11Service, ISignSessionStore sessionStore, IUsbPinStorage pinStorage, IJobManager jobManager,
        IPauseCoordinator pauseCoordinator, IRequestCacheService requestCache, SignRequestBuilder signRequestBuilder,
        IOptions<SignUnderText> signUnderText, IOptions<SignOffsetOptions> signConfig)
    {
        _identityService = identityService;
        _commonService = commonService;
        _fileService = fileService;
        _pkcs11Service = pkcs11Service;
        _sessionStore = sessionStore;
        _pinStorage = pinStorage;
        _jobManager = jobManager;
        _pauseCoordinator = pauseCoordinator;
        _requestCache = requestCache;
        _signRequestBuilder = signRequestBuilder;
        _signUnderText = signUnderText.Value;
        _signConfig = signConfig.Value;
    }

    /// <summary>
    /// Setting context.Result here short-circuits the action, so no action runs without a valid API
    /// token and the user lands on the login page instead.
    /// </summary>
    public override void OnActionExecuting(ActionExecutingContext context)
    {
        if (!_identityService.IsTokenValid())
            context.Result = RedirectToAction("Login", "Account");
    }

    [HttpGet]
    public async Task<IActionResult> Index(GetFilesToSignRequest filter)
    {
        var model = new HomeViewModel
        {
            Filter = filter,
            Statuses = await _commonService.GetSystemKeysAsync(FileStatusKey),
            Files = await _fileService.GetFilesToSignAsync(filter),
            UserName = (await _identityService.GetCurrentUser())?.FullName,
            SignerName = SignerName(),
            Message = TempData["Message"] as string
        };
        // Listing slots loads and disposes the driver, which would end the signing session.
        if (_sessionStore.GetSession() == null)
        {
            try
            {
                model.Slots = _pkcs11Service.GetSlots().ToList();
            }
            catch (Exception ex)
            {
                // A slot-listing failure still renders the page, with the error shown in place of
                // the slot list.
                model.SlotMessage = ex.Message;
            }
        }
        return View(model);
    }

    [HttpPost]
    public IActionResult TokenLogin(ulong slotId, string pin)
    {
        // Starts as null and is passed by reference to Login; whatever it holds afterwards is
        // saved with the PIN, so Resume can log in with the same vendor.
        string? vendor = null;
        // Read before Login: reading them loads and disposes the driver, which ends its sessions.
        var mechanisms = _pkcs11Service.GetSupportedSignMechanisms(slotId);
        var session = _pkcs11Service.Login(slotId, pin, ref vendor, out var message);
        if (session == null)
            return Back(message);
        _sessionStore.SetSession(session);
        _pinStorage.SetPin(slotId, pin, vendor, mechanisms);
        return Back("Đăng nhập token thành công: " + _pkcs11Service.GetSignerName(session.Session));
    }

    [HttpPost]
    public async Task<IActionResult> StartSign(List<string> ids, IFormFile? stampImage)
    {
        if (ids == null || ids.Count == 0)
            return Back("Bạn chưa chọn file nào để ký");
        if (_sessionStore.GetSession() == null)
            return Back("Bạn chưa đăng nhập token");
        // The key is built from the sorted ids, so ["b","a"] and ["a","b"] both give
        // "StartSign:a,b" and count as the same request within the window.
        if (_requestCache.IsDuplicate("StartSign:" + string.Join(",", ids.OrderBy(i => i)), DuplicateWindow))
            return Back("Yêu cầu ký các file này đang được xử lý");

        // The builder is an injected instance whose settings stay on it, so each batch sets the
        // keywords and positioning again before work is queued.
        _signRequestBuilder
            .WithSignUnder(_signUnderText.Keywords)
            .WithPositioning(_signConfig.Width, _signConfig.Height, _signConfig.OffsetX, _signConfig.OffsetY);
        if (stampImage != null && stampImage.Length > 0)
        {
            using var ms = new MemoryStream();
            await stampImage.CopyToAsync(ms);
            // The stamp carries the current signer's name, which comes from the stored token
            // session.
            _signRequestBuilder.WithStampImageFromPath(ms.ToArray, SignerName());
        }
        else
        {
            // Clears any stamp left on the builder by an earlier batch, so a batch without an
            // upload is signed without one.
            _signRequestBuilder.ClearStampImage();
        }
        // Only queues the ids; the redirect returns at once while the workers do the downloading
        // and signing.
        _jobManager.AddDownloadJob(ids);
        return Back("Đã bắt đầu ký " + ids.Count + " file");
    }

    [HttpPost]
    public IActionResult Pause()
    {
        _pauseCoordinator.Pause();
        return Back("Đã tạm dừng");
    }

    [HttpPost]
    public IActionResult Resume()
    {
        // Resume needs a fresh token session, so without a saved PIN, or when that login fails,
        // the coordinator stays paused.
        var saved = _pinStorage.GetPinWithVendor();
        if (saved == null)
            return Back("Bạn chưa đăng nhập token");
        var vendor = saved.Value.vendor;
        var session = _pkcs11Service.Login(saved.Value.slotId, saved.Value.pin, ref vendor, out var message);
        if (session == null)
            return Back(message);
        _sessionStore.SetSession(session);
        _pauseCoordinator.Resume();
        return Back("Đã tiếp tục ký");
    }

    [HttpPost]
    public IActionResult Reset()
    {
        _jobManager.Reset();
        return Back("Đã đặt lại tiến trình");
    }

    private string? SignerName()
    {
        var session = _sessionStore.GetSession();
        // Null when no token is logged in, which leaves the signer name empty on the page and on
        // the stamp.
        return session == null ? null : _pkcs11Service.GetSignerName(session.Session);
    }

    private IActionResult Back(string message)
    {
        // TempData keeps the message across the redirect, and Index reads it into the model.
        TempData["Message"] = message;
        return RedirectToAction(nameof(Index));
    }
}
