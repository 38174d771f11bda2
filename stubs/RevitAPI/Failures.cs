// Stand-in of the host's API (RevitAPI): failure processing when a transaction commits. The
// stand-in posts one kind of failure: an error for each dimension whose references still resolve
// but that can no longer measure them (a referenced face turned away from the dimension line).
// The transaction's failures preprocessor sees the messages first; as no resolution is offered,
// an error then rolls the transaction back (the host would show it to the user) and Commit
// returns RolledBack.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }

    public enum FailureProcessingResult { Continue, ProceedWithCommit, WaitForUserInput, ProceedWithRollBack }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly FailureSeverity severity;
        private readonly string description;
        internal FailureMessageAccessor(FailureSeverity severity, string description) { this.severity = severity; this.description = description; }
        public FailureSeverity GetSeverity() { return severity; }
        public string GetDescriptionText() { return description; }
    }

    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> messages;
        internal FailuresAccessor(Document document, List<FailureMessageAccessor> messages) { Document = document; this.messages = messages; }
        internal Document Document { get; }
        public IList<FailureMessageAccessor> GetFailureMessages() { return messages.ToList(); }
    }

    public class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }
        internal FailureHandlingOptions(FailureHandlingOptions other) { Preprocessor = other.Preprocessor; ClearAfterRollback = other.ClearAfterRollback; }
        internal IFailuresPreprocessor Preprocessor { get; private set; }
        internal bool ClearAfterRollback { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { ClearAfterRollback = clearAfterRollback; return this; }
    }

    public partial class Transaction
    {
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();

        public FailureHandlingOptions GetFailureHandlingOptions() { return new FailureHandlingOptions(failureOptions); }
        public void SetFailureHandlingOptions(FailureHandlingOptions options) { failureOptions = new FailureHandlingOptions(options); }

        private TransactionStatus CommitProcessingFailures()
        {
            if (GetStatus() == TransactionStatus.Started)
            {
                var messages = Document.AllElements.OfType<Dimension>()
                    .Where(d => d.AreReferencesAvailable && !d.IsValid)
                    .Select(d => new FailureMessageAccessor(FailureSeverity.Error, "One or more dimension references are or have become invalid."))
                    .ToList();
                if (messages.Count > 0)
                {
                    // An error cannot be resolved here (no resolution is offered), so it ends in a rollback.
                    failureOptions.Preprocessor?.PreprocessFailures(new FailuresAccessor(Document, messages));
                    return End(false);
                }
            }
            return End(true);
        }
    }
}
