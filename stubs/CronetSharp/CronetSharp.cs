// Stand-in for the CronetSharp library (Chromium's network stack for .NET), which the package
// registry does not serve. It holds only the members that the download code calls, and does the
// HTTP work on the framework's own HttpWebRequest, calling the callbacks in Cronet's order:
// OnRedirectReceived / OnResponseStarted, then OnReadCompleted for each Read, then OnSucceeded,
// OnFailed or OnCancelled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CronetSharp.Cronet;

namespace CronetSharp.Cronet.Bin
{
    /// <summary>Cronet loads its native library here; the stand-in has none to load.</summary>
    public class CronetLoader
    {
        public bool Load(string path)
        {
            return true;
        }
    }
}

namespace CronetSharp.Cronet
{
    public class CronetEngineParams
    {
        public string UserAgent { get; set; }

        public bool BrotliEnabled { get; set; }

        public bool Http2Enabled { get; set; }
    }

    public class CronetEngine
    {
        private readonly CronetEngineParams _params;
        private bool _started;

        public CronetEngine(CronetEngineParams engineParams)
        {
            _params = engineParams;
        }

        public void Start()
        {
            _started = true;
        }

        public UrlRequest NewUrlRequest(string url, UrlRequestCallback callback, Executor executor, UrlRequestParams requestParams)
        {
            if (!_started)
            {
                throw new InvalidOperationException("Engine is not started");
            }

            return new UrlRequest(url, callback, executor, requestParams, _params.UserAgent);
        }
    }
}

namespace CronetSharp
{
    public enum RequestPriority
    {
        Idle,
        Lowest,
        Low,
        Medium,
        Highest,
    }

    /// <summary>Runs each callback on a pool thread, one after the other as the request asks.</summary>
    public class Executor
    {
        public void Execute(Action action)
        {
            Task.Run(action);
        }
    }

    public class HttpHeader
    {
        public HttpHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class UrlResponseInfo
    {
        public UrlResponseInfo(int httpStatusCode, HttpHeader[] headers)
        {
            HttpStatusCode = httpStatusCode;
            Headers = headers;
        }

        public int HttpStatusCode { get; }

        public HttpHeader[] Headers { get; }
    }

    public class ByteBuffer
    {
        private readonly byte[] _data;

        private ByteBuffer(int capacity)
        {
            _data = new byte[capacity];
        }

        public static ByteBuffer Allocate(int capacity)
        {
            return new ByteBuffer(capacity);
        }

        internal int Capacity => _data.Length;

        public byte[] GetData()
        {
            return _data;
        }
    }

    public class UrlRequestParams : IDisposable
    {
        public string HttpMethod { get; set; } = "GET";

        public RequestPriority Priority { get; set; }

        internal List<HttpHeader> Headers { get; } = new List<HttpHeader>();

        public void AddHeader(string name, string value)
        {
            Headers.Add(new HttpHeader(name, value));
        }

        public void Dispose()
        {
        }
    }

    public class UrlRequestCallback
    {
        public Action<UrlRequest, UrlResponseInfo, string> OnRedirectReceived { get; set; }

        public Action<UrlRequest, UrlResponseInfo> OnResponseStarted { get; set; }

        public Action<UrlRequest, UrlResponseInfo, ByteBuffer, ulong> OnReadCompleted { get; set; }

        public Action<UrlRequest, UrlResponseInfo> OnSucceeded { get; set; }

        public Action<UrlRequest, UrlResponseInfo, Exception> OnFailed { get; set; }

        public Action<UrlRequest, UrlResponseInfo> OnCancelled { get; set; }
    }

    public class UrlRequest
    {
        private readonly UrlRequestCallback _callback;
        private readonly Executor _executor;
        private readonly string _method;
        private readonly HttpHeader[] _headers;
        private readonly string _userAgent;
        private string _url;
        private HttpWebResponse _response;
        private Stream _body;
        private UrlResponseInfo _info;
        private bool _done;

        internal UrlRequest(string url, UrlRequestCallback callback, Executor executor, UrlRequestParams requestParams, string userAgent)
        {
            _url = url;
            _callback = callback;
            _executor = executor;
            // Copied now: the caller disposes the params before it starts the request.
            _method = requestParams.HttpMethod;
            _headers = requestParams.Headers.ToArray();
            _userAgent = userAgent;
        }

        public void Start()
        {
            _executor.Execute(Send);
        }

        public void FollowRedirect()
        {
            CloseResponse();
            _executor.Execute(Send);
        }

        public void Read(ByteBuffer buffer)
        {
            _executor.Execute(() =>
            {
                if (_done)
                {
                    return;
                }

                int bytesRead;
                try
                {
                    bytesRead = _body.Read(buffer.GetData(), 0, buffer.Capacity);
                }
                catch (Exception ex)
                {
                    Finish();
                    _callback.OnFailed?.Invoke(this, _info, ex);
                    return;
                }

                if (bytesRead == 0)
                {
                    Finish();
                    _callback.OnSucceeded?.Invoke(this, _info);
                    return;
                }

                _callback.OnReadCompleted?.Invoke(this, _info, buffer, (ulong)bytesRead);
            });
        }

        public void Cancel()
        {
            _executor.Execute(() =>
            {
                if (_done)
                {
                    return;
                }

                Finish();
                _callback.OnCancelled?.Invoke(this, _info);
            });
        }

        private void Send()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_url);
                request.Method = _method;
                request.AllowAutoRedirect = false;
                request.UserAgent = _userAgent;
                foreach (var header in _headers)
                {
                    request.Headers.Add(header.Name, header.Value);
                }

                try
                {
                    _response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse errorResponse)
                {
                    // A status of 400 or more is still a response: the callbacks judge it.
                    _response = errorResponse;
                }

                var headers = _response.Headers.AllKeys
                    .Select(name => new HttpHeader(name, _response.Headers[name]))
                    .ToArray();
                _info = new UrlResponseInfo((int)_response.StatusCode, headers);
                var location = _response.Headers[HttpResponseHeader.Location];
                if (_info.HttpStatusCode >= 300 && _info.HttpStatusCode < 400 && location != null)
                {
                    _url = new Uri(new Uri(_url), location).ToString();
                    _callback.OnRedirectReceived?.Invoke(this, _info, _url);
                    return;
                }

                _body = _response.GetResponseStream();
                _callback.OnResponseStarted?.Invoke(this, _info);
            }
            catch (Exception ex)
            {
                Finish();
                _callback.OnFailed?.Invoke(this, _info, ex);
            }
        }

        private void Finish()
        {
            _done = true;
            CloseResponse();
        }

        private void CloseResponse()
        {
            _response?.Close();
            _response = null;
        }
    }
}
