/*
 * Defines the add-in's exceptions: a general error with a message and an optional inner cause,
 * three parameterless ones whose type alone names the condition, and a download failure that keeps
 * the HTTP status and response body.
 */
using System;
using System.Net;

namespace WelraDex
{
    public class WelraDexException : Exception
    {
        public WelraDexException(string message)
            : base(message) { }

        public WelraDexException(string message, Exception innerException)
            : base(message, innerException) { }
    }
    public class ImportCancelledException : Exception
    {
        public ImportCancelledException() {}
    }
    public class InvalidSurfaceException : Exception
    {
        public InvalidSurfaceException() {}
    }
    public class ModelFarFromOriginException : Exception
    {
        public ModelFarFromOriginException() { }
    }
    public class DownloadException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }
        public string Body { get; private set; }
        /// <summary>
        /// DownloadToMemoryAsync passes the server's reason phrase as the message and keeps the raw
        /// body separately, so callers can read both.
        /// </summary>
        public DownloadException(HttpStatusCode statusCode, string message, string body) 
            : base(message) 
        { 
            StatusCode = statusCode;
            Body = body;
        }
    }

}
