// Stand-in of the host's API (RevitAPI): the document, an in-memory model of elements by id with an
// undo log. Every change goes through Document.Change, which throws outside an open transaction
// and records how to undo it.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly Dictionary<long, Element> elements = new Dictionary<long, Element>();
        private readonly List<TransactionScope> scopes = new List<TransactionScope>();
        private readonly string uniquePrefix = Guid.NewGuid().ToString();
        private long nextId = 100000;

        internal Document(Application application, string title)
        {
            Application = application;
            Title = title ?? "Project1";
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public bool IsFamilyDocument { get; internal set; }
        /// <summary>
        /// IsReadOnly here and IsWorkshared below have public setters in this stub, unlike Revit,
        /// where both are read-only properties that only report the document's state.
        /// </summary>
        public bool IsReadOnly { get; set; }
        public bool IsLinked { get; internal set; }
        public bool IsWorkshared { get; set; }
        public bool IsValidObject { get; internal set; } = true;
        public bool IsModifiable { get { return scopes.Any(s => s.Kind != TransactionScope.ScopeKind.Group); } }

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && elements.TryGetValue(id.Value, out element) ? element : null;
        }

        public Element GetElement(string uniqueId)
        {
            return string.IsNullOrEmpty(uniqueId) ? null : elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            var element = GetElement(elementId);
            if (element == null)
                throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var deleted = new List<ElementId>();
            DeleteWithDependents(element, deleted);
            return deleted;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
            {
                var element = GetElement(id);
                // Ids with no element are skipped silently here, unlike Revit, which throws
                // ArgumentException when any id is not in the document; the transaction check also
                // runs only when something is deleted, whereas Revit throws outside a transaction.
                if (element != null) DeleteWithDependents(element, deleted);
            }
            return deleted;
        }

        private void DeleteWithDependents(Element element, List<ElementId> deleted)
        {
            if (!elements.ContainsKey(element.Id.Value)) return;
            RequireTransaction();
            elements.Remove(element.Id.Value);
            element.IsValidObject = false;
            deleted.Add(element.Id);
            Scope.Record(() => { elements[element.Id.Value] = element; element.IsValidObject = true; });
            Scope.Note(element.Id, ChangeKind.Deleted);
            // Only elements whose DependsOn override claims this one are deleted with it in this
            // stub; Revit finds dependents by its own model rules.
            foreach (var dependent in elements.Values.Where(e => e.DependsOn(element)).ToList())
                DeleteWithDependents(dependent, deleted);
        }

        /// <summary>Adds a new element to the model inside the open transaction.</summary>
        internal T AddElement<T>(T element) where T : Element
        {
            RequireTransaction();
            AddWithoutUndo(element);
            Scope.Record(() => { elements.Remove(element.Id.Value); element.IsValidObject = false; });
            Scope.Note(element.Id, ChangeKind.Added);
            return element;
        }

        /// <summary>Adds an element that every document holds from its creation (no undo step).</summary>
        internal T AddWithoutUndo<T>(T element) where T : Element
        {
            var id = nextId++;
            element.Document = this;
            element.Id = new ElementId(id);
            element.UniqueId = uniquePrefix + "-" + id.ToString("x8");
            element.IsValidObject = true;
            elements[id] = element;
            return element;
        }

        internal IEnumerable<Element> AllElements { get { return elements.Values.OrderBy(e => e.Id.Value); } }

        /// <summary>Records a change of an element (null for document-level state) and how to undo it.</summary>
        internal void Change(Element element, Action undo, bool geometry = false)
        {
            RequireTransaction();
            Scope.Record(undo);
            if (element != null && element.Id != null)
                Scope.Note(element.Id, geometry ? ChangeKind.Geometry : ChangeKind.Modified);
        }

        internal void RequireTransaction()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException();
        }

        private TransactionScope Scope { get { return scopes[scopes.Count - 1]; } }

        internal TransactionScope OpenScope(TransactionScope.ScopeKind kind, string name)
        {
            if (!IsValidObject) throw new Exceptions.InvalidObjectException("The document is closed.");
            if (kind == TransactionScope.ScopeKind.Transaction && (IsReadOnly || IsLinked))
                throw new Exceptions.InvalidOperationException("The document is read-only.");
            if (kind == TransactionScope.ScopeKind.Transaction && IsModifiable)
                throw new Exceptions.InvalidOperationException("A transaction is already open.");
            if (kind == TransactionScope.ScopeKind.Sub && !IsModifiable)
                throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            var scope = new TransactionScope(kind, name);
            scopes.Add(scope);
            return scope;
        }

        internal void CloseScope(TransactionScope scope, bool commit)
        {
            if (scopes.Count == 0 || scopes[scopes.Count - 1] != scope)
                throw new Exceptions.InvalidOperationException("Only the innermost transaction can be ended.");
            if (commit && scope.Kind == TransactionScope.ScopeKind.Transaction)
            {
                try { UpdaterRegistry.Run(this, scope); }
                catch { scopes.RemoveAt(scopes.Count - 1); scope.Undo(); throw; }
            }
            scopes.RemoveAt(scopes.Count - 1);
            if (!commit)
            {
                scope.Undo();
                return;
            }
            if (scopes.Count > 0) scopes[scopes.Count - 1].Absorb(scope);
        }
    }

    internal enum ChangeKind { Modified, Geometry, Added, Deleted }

    /// <summary>One open transaction, sub-transaction or group: its undo steps and changed ids.</summary>
    internal sealed class TransactionScope
    {
        internal enum ScopeKind { Group, Transaction, Sub }

        private readonly List<Action> undo = new List<Action>();
        internal readonly Dictionary<long, ChangeKind> Changes = new Dictionary<long, ChangeKind>();

        internal TransactionScope(ScopeKind kind, string name) { Kind = kind; Name = name ?? ""; }

        internal ScopeKind Kind { get; }
        internal string Name { get; }

        internal void Record(Action step) { if (step != null) undo.Add(step); }

        internal void Note(ElementId id, ChangeKind kind)
        {
            ChangeKind before;
            if (!Changes.TryGetValue(id.Value, out before)) { Changes[id.Value] = kind; return; }
            if (before == ChangeKind.Added && kind != ChangeKind.Deleted) return;
            if (before == ChangeKind.Geometry && kind == ChangeKind.Modified) return;
            Changes[id.Value] = kind;
        }

        internal void Undo()
        {
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            undo.Clear();
            Changes.Clear();
        }

        internal void Absorb(TransactionScope inner)
        {
            undo.AddRange(inner.undo);
            foreach (var pair in inner.Changes) Note(new ElementId(pair.Key), pair.Value);
        }

    }
}
