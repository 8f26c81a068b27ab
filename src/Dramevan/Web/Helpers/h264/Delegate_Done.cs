/*
 * The same finishing signature as in VideoWriter, declared in the h264 namespace.
 */
using System.Collections.Generic;

namespace Dramevan.Web.Helpers.h264
{
    public delegate void DoneHandler(List<byte[]> sequenceParameters, List<byte[]> pictureParameters);
}
