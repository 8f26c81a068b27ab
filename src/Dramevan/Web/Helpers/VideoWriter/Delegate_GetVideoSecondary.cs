/*
 * Callback signature receiving a secondary Guid along with its private data bytes.
 */
using System;

namespace Dramevan.Web.Helpers.VideoWriter
{
    public delegate void GetVideoSecondaryHandler(Guid secondary, byte[] privateData);
}
