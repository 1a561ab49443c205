/*
 * Collects the pieces of a PDF signing request through chained With* calls and turns them into a
 * SignRequest in Build. The token session and private key become a Pkcs11Signature using SHA-256
 * with RSA. The stamp image, captioned through ImageTextHelper when text is given, and the
 * positioning values are passed through unchanged. State lives in the builder's fields until Clear
 * resets them, so one instance can be reused for several requests.
 */
using Application.Common.Utilities;
using Core.Models;
using iText.Signatures;
using Net.Pkcs11Interop.HighLevelAPI;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using iText.Commons.Bouncycastle.Cert;

namespace Application.Services
{
    public class SignRequestBuilder
    {
        private Stream _file;
        private ISession _session;
        private IObjectHandle _privateKey;
        private IX509Certificate[] _certificateChain;
        private ITSAClient? _tsaClient;
        private List<string>? _signUnder;

        private MemoryStream? _stampImage;
        private int _extraWidth = 0;
        private int _extraHeight = 0;
        private int _offsetX = 0;
        private int _offsetY = 0;

        public SignRequestBuilder WithInputPdf(Stream inputPdf)
        {
            _file = inputPdf;
            return this;
        }

        /// <summary>
        /// All three arguments are required and checked here, because Build itself only verifies
        /// the PDF stream and the certificate chain.
        /// </summary>
        public SignRequestBuilder WithTokenContext(ISession session, IObjectHandle privateKey, IX509Certificate[] certificateChain)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _privateKey = privateKey ?? throw new ArgumentNullException(nameof(privateKey));
            _certificateChain = certificateChain ?? throw new ArgumentNullException(nameof(certificateChain));
            return this;
        }

        public SignRequestBuilder WithTsa(ITSAClient? tsaClient)
        {
            _tsaClient = tsaClient;
            return this;
        }

        /// <summary>
        /// The sequence is copied to a list at call time, so later changes to the caller's
        /// collection do not reach the request.
        /// </summary>
        public SignRequestBuilder WithSignUnder(IEnumerable<string>? signUnder)
        {
            _signUnder = signUnder?.ToList();
            return this;
        }

        /// <summary>
        /// Calls the loader immediately, and a null or empty result keeps whatever stamp was set
        /// before. With caption text the bytes are re-rendered as a PNG with the text below the
        /// image; without it they are wrapped as they are.
        /// </summary>
        public SignRequestBuilder WithStampImageFromPath(Func<byte[]> imageLoader, string? supportText)
        {
            var bytes = imageLoader();
            if (bytes == null || bytes.Length == 0)
            {
                return this;
            }

            _stampImage = supportText is null ? new MemoryStream(bytes) : new MemoryStream(ImageTextHelper.AddTextBelowImage(bytes, supportText));
            return this;
        }

        public SignRequestBuilder WithPositioning(int extraWidth = 0, int extraHeight = 0, int offsetX = 0, int offsetY = 0)
        {
            _extraWidth = extraWidth;
            _extraHeight = extraHeight;
            _offsetX = offsetX;
            _offsetY = offsetY;
            return this;
        }

        /// <summary>
        /// Throws InvalidOperationException when no PDF or certificate chain was given. A new
        /// signature object is created on each call from the current session and key.
        /// </summary>
        public SignRequest Build()
        {
            if (_file is null)
            {
                throw new InvalidOperationException("Input PDF missing");
            }

            if (_certificateChain is null)
            {
                throw new InvalidOperationException("CertificateChain missing");
            }

            return new SignRequest
            {
                InputPdf = _file,
                ExternalSignature = new Pkcs11Signature(_session, _privateKey, "SHA-256", "RSA"),
                CertificateChain = _certificateChain,
                TSA = _tsaClient,
                SignUnder = _signUnder?.ToArray() ?? [],
                StampImage = _stampImage,
                ExtraWidth = _extraWidth,
                ExtraHeight = _extraHeight,
                OffsetX = _offsetX,
                OffsetY = _offsetY
            };
        }

        /// <summary>
        /// Resets every field to its initial state; the streams are only dereferenced here, not
        /// disposed.
        /// </summary>
        public void Clear()
        {
            _file = null;
            _session = null;
            _privateKey = null;
            _certificateChain = null;
            _tsaClient = null;
            _signUnder = null;
            _stampImage = null;
            _extraWidth = _extraHeight = _offsetX = _offsetY = 0;
        }

        public SignRequestBuilder ClearStampImage()
        {
            _stampImage = null;
            return this;
        }
    }
}
