/*
 * Wraps iText's BouncyCastle timestamp client, built from the ApiSettings:TsaUrl setting, and
 * forwards every call to it. Only timestamp requests are guarded: a failed request is logged and
 * yields null instead of an exception.
 */
using iText.Signatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Application.Common.Utilities;

public class TsaClient : ITSAClient
    {
        private readonly ILogger<TsaClient> _logger;
        private readonly ITSAClient _tsaClient;
        public TsaClient(IConfiguration config, ILogger<TsaClient> logger)
        {
            // A missing setting throws when this client is constructed, before any signing starts.
            var tsaUrl = config["ApiSettings:TsaUrl"] 
                 ?? throw new ArgumentNullException("ApiSettings:TsaUrl");
            _tsaClient = new TSAClientBouncyCastle(tsaUrl);
            _logger = logger;
        }
        public int GetTokenSizeEstimate()
        {
            return _tsaClient.GetTokenSizeEstimate();
        }
        public byte[]? GetTimeStampToken(byte[] imprint)
        {
            try
            {
                return _tsaClient.GetTimeStampToken(imprint);
            }
             catch (Exception ex)
            {
                _logger.LogError($"[TSA WARNING] Could not contact TSA: {ex.Message}. {ex.StackTrace}");
                return null; // ⚠️ vì client xử lý trả null → signer vẫn chạy
            }
        }

        public iText.Commons.Digest.IMessageDigest GetMessageDigest() => _tsaClient.GetMessageDigest();
    }
