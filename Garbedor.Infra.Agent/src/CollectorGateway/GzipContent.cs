/*
 * Wraps an HttpContent so its bytes are gzip-compressed as they are written to the request stream,
 * copying the inner content's headers and adding a gzip Content-Encoding.
 */
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

namespace Garbedor.Infra.Agent.Collector
{
    internal sealed class GzipContent : HttpContent
    {
        private readonly HttpContent content;

        public GzipContent(HttpContent content)
        {
            this.content = content;

            foreach (var header in content.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Headers.ContentEncoding.Add("gzip");
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            // leaveOpen keeps the transport stream open; disposing the GZipStream at the end of
            // the using writes the final gzip block.
            using (var gzip = new GZipStream(stream, CompressionMode.Compress, leaveOpen: true))
            {
                await content.CopyToAsync(gzip);
            }
        }

        /// <summary>
        /// The compressed size is unknown until writing, so no length is reported.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }
    }
}
