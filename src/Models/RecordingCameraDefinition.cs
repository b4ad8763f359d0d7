using System;
using System.Text.RegularExpressions;

namespace RalteVex.Recordings.Models
{
    /// <summary>
    /// A camera that has to be recorded.
    /// </summary>
    public sealed record RecordingCameraDefinition
    {
        /// <summary>
        /// Anchored at both ends so the whole id must match; 64 characters is the upper bound, an
        /// empty id never matches.
        /// </summary>
        private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

        /// <summary>
        /// Stable identifier of the camera.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Host name or IP of the camera's ONVIF service. Leave it empty to take the stream
        /// from <see cref="RtspUrl"/>.
        /// </summary>
        public string? Host { get; set; }

        /// <summary>
        /// RTSP URL of the camera stream.
        /// </summary>
        public string? RtspUrl { get; set; }

        /// <summary>
        /// User name used to reach the camera.
        /// </summary>
        public string? Username { get; set; }

        /// <summary>
        /// Password used to reach the camera.
        /// </summary>
        public string? Password { get; set; }

        /// <summary>
        /// Encoder settings to set on the camera. Encoder values need ONVIF, so a
        /// <see cref="Host"/> has to be given with them.
        /// </summary>
        public RecordingQuality Quality { get; set; } = new RecordingQuality();

        /// <summary>
        /// Throws when the definition cannot produce a usable stream.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Id) || !IdPattern.IsMatch(Id))
            {
                throw new ArgumentException($"Recording camera id '{Id}' must be 1-64 letters, digits, '-' or '_'");
            }

            // Either source is enough on its own; both empty leaves nothing to open a stream from.
            if (string.IsNullOrWhiteSpace(Host) && string.IsNullOrWhiteSpace(RtspUrl))
            {
                throw new ArgumentException($"Recording camera '{Id}' needs a Host (ONVIF) or an RtspUrl");
            }

            // Only checked when present, so a Host-only camera passes with a null RtspUrl. Scheme
            // must be exactly rtsp or rtsps, so an http URL is rejected.
            if (RtspUrl != null &&
                (!Uri.TryCreate(RtspUrl, UriKind.Absolute, out var uri) ||
                 uri.Scheme is not ("rtsp" or "rtsps")))
            {
                throw new ArgumentException($"Recording camera '{Id}' has an invalid RtspUrl");
            }

            // Encoder values are pushed over ONVIF, which only a Host can reach; an RtspUrl alone
            // cannot carry them.
            if (Quality.HasEncoderSettings && string.IsNullOrWhiteSpace(Host))
            {
                throw new ArgumentException(
                    $"Recording camera '{Id}' sets encoder values, which needs ONVIF - give it a Host");
            }

            // Width and Height form one resolution, so setting just one of them is refused.
            if ((Quality.Width == null) != (Quality.Height == null))
            {
                throw new ArgumentException($"Recording camera '{Id}' must set Width and Height together");
            }
        }

        /// <inheritdoc />
        public override string ToString() => $"{Id} ({Host ?? RedactedRtspUrl()})";

        /// <summary>
        /// Rebuilt from scheme, authority and path only, so user info such as a password in the URL
        /// never reaches ToString; an unparsable or missing URL shows as "?".
        /// </summary>
        private string RedactedRtspUrl() =>
            Uri.TryCreate(RtspUrl, UriKind.Absolute, out var uri)
                ? $"{uri.Scheme}://{uri.Authority}{uri.PathAndQuery}"
                : "?";
    }
}
