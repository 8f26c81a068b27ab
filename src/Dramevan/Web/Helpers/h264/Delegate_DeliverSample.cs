/*
 * The same sample delivery signature as in VideoWriter, declared in the h264 namespace.
 */
using System.Collections.Generic;
using System.IO;
using Avs.Storage;

namespace Dramevan.Web.Helpers.h264
{
    public delegate void DeliverSampleHandler(Sample sample, FileStream fs, List<long> offsets, List<int> sizes);
}
