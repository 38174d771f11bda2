// Stand-in of the host's API (RevitAPI): dynamic model updaters. When a transaction commits, each
// registered updater whose triggers match the transaction's changes runs inside it, as the host
// runs them before the commit completes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid value) { Value = value; }
        public Guid Value { get; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid) { AddInId = addInId; Guid = updaterGuid; }
        internal AddInId AddInId { get; }
        internal Guid Guid { get; }
    }

    public enum ChangePriority { Annotations, DoorsOpeningsWindows, FloorsRoofsStructuralWalls, MEPAccessoriesFittingsSegmentsWires, MEPFixtures, MEPSystems, Rebar, RoomsSpacesZones, Structure, Views }

    public class ChangeType
    {
        internal ChangeType(ChangeKind kind) { Kind = kind; }
        internal ChangeKind Kind { get; }
    }

    public partial class Element
    {
        public static ChangeType GetChangeTypeGeometry() { return new ChangeType(ChangeKind.Geometry); }
    }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        UpdaterId GetUpdaterId();
        ChangePriority GetChangePriority();
        string GetUpdaterName();
        string GetAdditionalInformation();
    }

    public class UpdaterData
    {
        private readonly Document document;
        private readonly List<ElementId> modified;

        internal UpdaterData(Document document, List<ElementId> modified) { this.document = document; this.modified = modified; }

        public Document GetDocument() { return document; }
        public ICollection<ElementId> GetModifiedElementIds() { return modified.ToList(); }
    }

    public static class UpdaterRegistry
    {
        private sealed class Registration
        {
            internal IUpdater Updater;
            internal readonly List<Tuple<ElementFilter, ChangeType>> Triggers = new List<Tuple<ElementFilter, ChangeType>>();
        }

        private static readonly Dictionary<Guid, Registration> Registered = new Dictionary<Guid, Registration>();

        /// <summary>
        /// isOptional is ignored here. In Revit, it sets whether opening a document this updater
        /// changed warns when the updater is absent.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            var key = updater.GetUpdaterId().Guid;
            if (Registered.ContainsKey(key)) throw new Exceptions.ArgumentException("The updater is already registered.");
            Registered[key] = new Registration { Updater = updater };
        }

        public static bool IsUpdaterRegistered(UpdaterId id) { return Registered.ContainsKey(id.Guid); }

        public static void UnregisterUpdater(UpdaterId id)
        {
            if (!Registered.Remove(id.Guid)) throw new Exceptions.ArgumentException("The updater is not registered.");
        }

        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            Registration registration;
            if (!Registered.TryGetValue(id.Guid, out registration)) throw new Exceptions.ArgumentException("The updater is not registered.");
            registration.Triggers.Add(Tuple.Create(filter, change));
        }

        /// <summary>Runs the triggered updaters inside the committing transaction.</summary>
        internal static void Run(Document document, TransactionScope scope)
        {
            // Updaters run in registration order, and GetChangePriority is never consulted, unlike
            // Revit, which orders updaters by it.
            foreach (var registration in Registered.Values.ToList())
            {
                // Only geometry changes trigger updaters here, and only modified ids are passed
                // on. Revit also triggers on additions, deletions and parameter changes.
                var modified = scope.Changes
                    .Where(p => p.Value == ChangeKind.Geometry)
                    .Select(p => document.GetElement(new ElementId(p.Key)))
                    .Where(e => e != null && registration.Triggers.Any(t => t.Item2.Kind == ChangeKind.Geometry && t.Item1.Passes(e)))
                    .Select(e => e.Id)
                    .ToList();
                if (modified.Count > 0) registration.Updater.Execute(new UpdaterData(document, modified));
            }
        }
    }
}
