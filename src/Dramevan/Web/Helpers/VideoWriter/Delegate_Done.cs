/*
 * Callback signature receiving lists of sequence and picture parameter byte arrays.
 */
using System.Collections.Generic;

namespace Dramevan.Web.Helpers.VideoWriter
{
    public delegate void DoneHandler(List<byte[]> sequenceParameters, List<byte[]> pictureParameters);
}
