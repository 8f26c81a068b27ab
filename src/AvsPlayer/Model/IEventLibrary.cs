/*
 * Exposes two lists of scenario view items, one for events and one for drugs.
 */
using System.Collections.Generic;
using Zalrevel.ScenarioFileLib;

namespace AvsPlayer.Model
{
    public interface IEventLibrary
    {
        List<AnyViewItemType> EventsList { get; }
        List<AnyViewItemType> DrugsList { get; }
    }
}
