// Stand-in for The Sims 3 script API: plain code written from the mod's callers, not the game's.
// The car's own travel items: the sim drives the car to a community lot the player picks on the map
// (a picker of the community lots, answered by the host).
using System.Collections.Generic;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Interactions;
using Sims3.UI;
using Sims3.UI.ObjectPicker;

namespace Sims3.Gameplay.Objects.Vehicles
{
    public partial class CarOwnable
    {
        public CarOwnable()
        {
            AddInteraction(VisitCommunityLot.Singleton);
            AddInteraction(GoShopping.Singleton);
        }

        /// <summary>The player picks a community lot; null when the pick is cancelled.</summary>
        internal static Lot PickCommunityLot(string title)
        {
            List<RowInfo> rows = new List<RowInfo>();
            foreach (Lot lot in Lot.sLots)
                if (lot.IsCommunityLot) rows.Add(new RowInfo(lot.Name, new List<ColumnInfo> { new TextColumn(lot.Name) }));
            List<TabInfo> tabs = new List<TabInfo> { new TabInfo("", title, rows) };
            List<RowInfo> picked = ObjectPickerDialog.Show(true, ModalDialog.PauseMode.PauseSimulator, title, "OK", "Cancel", tabs, null, 1);
            if (picked == null || picked.Count == 0) return null;
            foreach (Lot lot in Lot.sLots)
                if (lot.IsCommunityLot && lot.Name == (string)picked[0].Item) return lot;
            return null;
        }

        /// <summary>The sim walks to this car, drives it to the community lot the player picks, and walks onto it.</summary>
        public abstract class CarTrip<T> : Interaction<Sim, CarOwnable> where T : CarTrip<T>, new()
        {
            protected sealed class TripDefinition : InteractionDefinition<Sim, CarOwnable, T>
            {
                public readonly string Name;
                public TripDefinition(string name) { Name = name; }
                public override string GetInteractionName(Sim actor, CarOwnable target, InteractionObjectPair iop) { return Name; }
                public override bool Test(Sim actor, CarOwnable target, bool isAutonomous, ref GreyedOutTooltipCallback greyedOutTooltipCallback)
                {
                    return actor != null && target != null && target.CanBeUsedBy(actor, isAutonomous);
                }
            }

            public override bool Run()
            {
                Lot lot = PickCommunityLot(((TripDefinition)InteractionDefinition).Name);
                return lot != null && Actor.RouteToObjectRadialRange(Target, 0f, Car.kExitDistance) && GoHome.Travel(Actor, lot, Target);
            }
        }

        public class VisitCommunityLot : CarTrip<VisitCommunityLot>
        {
            public static readonly InteractionDefinition Singleton = new TripDefinition("Visit Community Lot");
        }

        /// <summary>The same trip, to the shop (a community lot) the player picks.</summary>
        public class GoShopping : CarTrip<GoShopping>
        {
            public static readonly InteractionDefinition Singleton = new TripDefinition("Go Shopping");
        }
    }
}
