using System;

namespace Dramevan.Poco
{
    /// <summary>
    /// The layout a user chose for a layout type.
    /// </summary>
    public class SelectedLayout
    {
        public string UserName { get; set; }
        public string Type { get; set; }
        public Guid LayoutId { get; set; }
    }
}
