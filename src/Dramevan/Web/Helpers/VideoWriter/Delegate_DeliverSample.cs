/*
 * Callback signature delivering a sample together with a file stream and lists of offsets and
 * sizes.
 */
using System.Collections.Generic;
using System.IO;
using Avs.Storage;

namespace Dramevan.Web.Helpers.VideoWriter
{
    public delegate void DeliverSampleHandler(Sample sample, FileStream fs, List<long> offsets, List<int> sizes);
}
