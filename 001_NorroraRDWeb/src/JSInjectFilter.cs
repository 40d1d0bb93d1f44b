/*
 * Wraps an ASP.NET response stream and adds a script tag right after the first `<head>` tag in
 * each written chunk of page output. Reads, seeks, length and flush go straight to the wrapped
 * stream. Write decodes each chunk with the encoding given at construction, and
 * attachNorroraJsIfHead either returns the changed text or null. Only changed text is encoded
 * again; unchanged or failing chunks are forwarded byte for byte. Each Write call is searched on
 * its own, so a tag split across two chunks is not matched.
 */
using System;
using System.Text;

namespace Norrora.RDWeb
{
    using log4net;
    using System.IO;

    public class JSInjectFilter : Stream
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(JSInjectFilter));

        /// <summary>
        /// The stream that receives the output. Every Stream member except Write delegates to it
        /// unchanged.
        /// </summary>
        private Stream filter;
        /// <summary>
        /// Used both to decode incoming bytes and to encode the modified text, so the output keeps
        /// the response's encoding.
        /// </summary>
        private Encoding encoding;

        public Uri Url { get; }

        /// <summary>
        /// Goes verbatim into the src attribute of the inserted script tag. Set it before output is
        /// written.
        /// </summary>
        public string JSSourceUrl { get; set; } = "/RDWeb/norrora/norrora.js";

        public JSInjectFilter(Stream filter, Encoding encoding, Uri url)
        {
            this.filter = filter;
            this.encoding = encoding;
            this.Url = url;
        }

        public override bool CanRead
        {
            get
            {
                return filter.CanRead;
            }
        }

        public override bool CanSeek
        {
            get
            {
                return filter.CanSeek;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return filter.CanWrite;
            }
        }

        public override long Length
        {
            get
            {
                return filter.Length;
            }
        }

        public override long Position
        {
            get
            {
                return filter.Position;
            }

            set
            {
                filter.Position = value;
            }
        }

        public override void Flush()
        {
            filter.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return filter.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return filter.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            filter.SetLength(value);
        }

        /// <summary>
        /// Writes exactly one of three things to the wrapped stream: the re-encoded modified text,
        /// the original bytes, or (after any exception) the original bytes. Page output therefore
        /// still goes out when injection fails.
        /// </summary>
        public override void Write(byte[] originalBuffer, int offset, int count)
        {
            try
            {
                log.Info("JS Inject buffer: " + originalBuffer.ToString());

                string content = this.encoding.GetString(originalBuffer, offset, count);
                var updatedContent = attachNorroraJsIfHead(content);

                if (updatedContent != null)
                {
                    log.Debug("Content was changed, putting it into a result stream");
                    // The re-encoded buffer is longer than count, so it is written from 0 with its
                    // own length rather than with the caller's offset and count.
                    var contentWithJSInside = this.encoding.GetBytes(updatedContent);
                    filter.Write(contentWithJSInside, 0, contentWithJSInside.Length);
                }
                else
                {
                    log.Debug("Content was NOT changed, putting it original conent into a result stream");
                    filter.Write(originalBuffer, offset, count);
                }
            }
            catch (Exception e)
            {
                log.Error("JS inject Error: ", e);
                filter.Write(originalBuffer, offset, count);
            }
        }

        /// <summary>
        /// Returns null when there is no match, and callers rely on that to skip re-encoding. The
        /// search ignores case, and only the first occurrence is used. For
        /// "&lt;html&gt;&lt;head&gt;&lt;title&gt;", headIndex is 6, so the tag goes in at index 12,
        /// between "&lt;head&gt;" and "&lt;title&gt;".
        /// </summary>
        public string attachNorroraJsIfHead(string content)
        {
            string updatedContent = null;
            var searched = "<head>";
            var headIndex = content.IndexOf(searched, 0, content.Length, StringComparison.OrdinalIgnoreCase);

            log.Info("JS inject. headIndex = " + headIndex);
            if (headIndex != -1)
            {
                log.Info("Injecting JS");
                updatedContent = content.Insert(headIndex + searched.Length, " <script src=\"" + JSSourceUrl + "\" ></script>");
                log.Info("Result: " + updatedContent);
            }

            return updatedContent;
        }
    }
}
