// Stand-in of the host's API (RevitAPI): transactions, sub-transactions and groups over the
// document's undo log.
using System;

namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed,
        Pending,
        Error,
        Proceed
    }

    public abstract class TransactionBase : IDisposable
    {
        private readonly TransactionScope.ScopeKind kind;
        private TransactionScope scope;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        internal TransactionBase(Document document, string name, TransactionScope.ScopeKind kind)
        {
            Document = document ?? throw new Exceptions.ArgumentException("document is null");
            Name = name;
            this.kind = kind;
        }

        internal Document Document { get; }
        internal string Name { get; private set; }

        public TransactionStatus Start()
        {
            if (status == TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            // Starts even when the name is empty. Revit throws when a Transaction is started with
            // no name.
            scope = Document.OpenScope(kind, Name);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Start(string name) { Name = name; return Start(); }

        public TransactionStatus GetStatus() { return status; }
        public bool HasStarted() { return status != TransactionStatus.Uninitialized; }
        public string GetName() { return Name ?? ""; }

        internal TransactionStatus End(bool commit)
        {
            if (status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            try
            {
                Document.CloseScope(scope, commit);
                status = commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
            }
            catch
            {
                status = TransactionStatus.RolledBack;
                throw;
            }
            return status;
        }

        public TransactionStatus RollBack() { return End(false); }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) End(false);
        }
    }

    public partial class Transaction : TransactionBase
    {
        public Transaction(Document document) : base(document, "", TransactionScope.ScopeKind.Transaction) { }
        public Transaction(Document document, string name) : base(document, name, TransactionScope.ScopeKind.Transaction) { }
        public TransactionStatus Commit() { return CommitProcessingFailures(); }
    }

    public class SubTransaction : TransactionBase
    {
        public SubTransaction(Document document) : base(document, "", TransactionScope.ScopeKind.Sub) { }
        public TransactionStatus Commit() { return End(true); }
    }

    public class TransactionGroup : TransactionBase
    {
        public TransactionGroup(Document document) : base(document, "", TransactionScope.ScopeKind.Group) { }
        public TransactionGroup(Document document, string name) : base(document, name, TransactionScope.ScopeKind.Group) { }
        public TransactionStatus Commit() { return End(true); }
        /// <summary>
        /// This does the same as Commit. In Revit, Assimilate merges the group's transactions into
        /// one undo item named after the group, while Commit keeps them as separate items.
        /// </summary>
        public TransactionStatus Assimilate() { return End(true); }
    }
}
