/*
 * Contract for a search that raises SearchCompleted and exposes the DNSSDServiceItem entries
 * found.
 */
using System;
using System.Collections.Generic;
using Dramevan.Web.Model;

namespace Dramevan.Web.Service.Interfaces
{
    public interface IDNSSDService
    {
        event EventHandler SearchCompleted;

        IEnumerable<DNSSDServiceItem> Services { get; }

        void Search();
    }
}
