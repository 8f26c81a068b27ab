// Stand-in for an attribute of the maker's CSharp.Library, which can't be had here. It marks the
// operations of the duplex contracts, which nothing hosts, so it declares nothing.
using System;

namespace CSharp.Library.Resolver
{
    public class ApplyDataContractResolverAttribute : Attribute
    {
    }
}
