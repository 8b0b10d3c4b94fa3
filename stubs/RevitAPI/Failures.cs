// Stand-in for Revit's API (RevitAPI.dll): transactions and failure handling. Commit hands the
// failures posted in the transaction to its preprocessor, then to Application.FailuresProcessing.
// RollBack undoes what was recorded since Start: elements added or deleted, moves, parameter
// values, extensible storage, site location, topography points and appearance assets.
namespace Autodesk.Revit.DB
{
    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3
    }

    public enum FailureProcessingResult
    {
        Continue = 0,
        ProceedWithRollBack = 1,
        ProceedWithCommit = 2,
        WaitForUserInput = 3
    }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        internal FailureHandlingOptions() { }

        internal IFailuresPreprocessor Preprocessor { get; private set; }

        internal bool ClearAfterRollback { get; private set; }

        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
        {
            Preprocessor = preprocessor;
            return this;
        }

        public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback)
        {
            ClearAfterRollback = clearAfterRollback;
            return this;
        }

        internal FailureHandlingOptions Copy() => new FailureHandlingOptions { Preprocessor = Preprocessor, ClearAfterRollback = ClearAfterRollback };
    }

    public class Transaction : IDisposable
    {
        readonly Document document;
        readonly List<Action> undoLog = new List<Action>();
        readonly string name;
        FailureHandlingOptions options = new FailureHandlingOptions();
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized)
                throw new Exceptions.InvalidOperationException($"The transaction \"{name}\" has already been started.");
            if (document.OpenTransaction != null)
                throw new Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet, or the document is in a state in which it cannot start a new transaction.");
            document.OpenTransaction = this;
            status = TransactionStatus.Started;
            return status;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            var result = document.ProcessFailures(options);
            if (result == FailureProcessingResult.ProceedWithRollBack)
                return RollBack();
            document.OpenTransaction = null;
            undoLog.Clear();
            status = TransactionStatus.Committed;
            return status;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            document.OpenTransaction = null;
            document.PendingFailures.Clear();
            for (int i = undoLog.Count - 1; i >= 0; i--)
                undoLog[i]();
            undoLog.Clear();
            status = TransactionStatus.RolledBack;
            return status;
        }

        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;

        public FailureHandlingOptions GetFailureHandlingOptions() => options.Copy();

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            this.options = options.Copy();
        }

        // As in Revit, a transaction left open is rolled back when disposed.
        public void Dispose()
        {
            if (status == TransactionStatus.Started)
                RollBack();
        }

        internal void Record(Action undo)
        {
            undoLog.Add(undo);
        }

        void RequireStarted()
        {
            if (status != TransactionStatus.Started)
                throw new Exceptions.InvalidOperationException($"The transaction \"{name}\" has not been started or has already ended.");
        }
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid)
        {
            Guid = guid;
        }

        public Guid Guid { get; }

        public bool Equals(FailureDefinitionId other) => other is not null && Guid == other.Guid;

        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);

        public override int GetHashCode() => Guid.GetHashCode();

        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public class FailureMessage
    {
        public FailureMessage(FailureDefinitionId id)
        {
            Id = id;
        }

        internal FailureDefinitionId Id { get; }
    }

    public class FailureMessageKey
    {
        internal FailureMessageKey(int key)
        {
            Key = key;
        }

        internal int Key { get; }
    }

    public class FailureMessageAccessor
    {
        internal FailureMessageAccessor(FailureMessage message)
        {
            Message = message;
        }

        internal FailureMessage Message { get; }

        public FailureDefinitionId GetFailureDefinitionId() => Message.Id;
    }

    public class FailuresAccessor
    {
        readonly Document document;
        FailureHandlingOptions options;

        internal FailuresAccessor(Document document, FailureHandlingOptions options)
        {
            this.document = document;
            this.options = options;
        }

        public IList<FailureMessageAccessor> GetFailureMessages()
        {
            return document.PendingFailures.Select(m => new FailureMessageAccessor(m)).ToList();
        }

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            // Any pending failure is removed here, errors included, while Revit throws when the
            // failure given is not a warning.
            document.PendingFailures.Remove(failure.Message);
        }

        // The stand-in's resolution of a failure is to take it off the pending list.
        public void ResolveFailure(FailureMessageAccessor failure)
        {
            // Revit instead applies the failure's chosen or default resolution, which can change
            // the model, rather than only dropping the message.
            document.PendingFailures.Remove(failure.Message);
        }

        public FailureHandlingOptions GetFailureHandlingOptions() => options.Copy();

        public void SetFailureHandlingOptions(FailureHandlingOptions options)
        {
            this.options = options.Copy();
        }
    }

    // The built-in failure ids the add-in names; each id's GUID is derived from its name.
    public static class BuiltInFailures
    {
        /// <summary>
        /// Hashing the name gives the same GUID on every run for the same name, but these GUIDs are
        /// the stub's own and not the ones Revit assigns to its built-in failures.
        /// </summary>
        static FailureDefinitionId Id(string name)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("BuiltInFailures." + name));
            return new FailureDefinitionId(new Guid(hash));
        }

        public static class AnalyticalModelFailures
        {
            public static FailureDefinitionId AnalyticalModelIsIncorrect { get; } = Id("AnalyticalModelFailures.AnalyticalModelIsIncorrect");
        }

        public static class BlendFailures
        {
            public static FailureDefinitionId CannotDrawBlend { get; } = Id("BlendFailures.CannotDrawBlend");
        }

        public static class GeneralFailures
        {
            public static FailureDefinitionId ErrorInSymbolFamilyResolved { get; } = Id("GeneralFailures.ErrorInSymbolFamilyResolved");
        }

        public static class GroupFailures
        {
            public static FailureDefinitionId AtomViolationWhenOnePlaceInstance { get; } = Id("GroupFailures.AtomViolationWhenOnePlaceInstance");
        }

        public static class InaccurateFailures
        {
            public static FailureDefinitionId InaccurateLine { get; } = Id("InaccurateFailures.InaccurateLine");
            public static FailureDefinitionId InaccurateRefPlane { get; } = Id("InaccurateFailures.InaccurateRefPlane");
            public static FailureDefinitionId InaccurateSketchLine { get; } = Id("InaccurateFailures.InaccurateSketchLine");
        }

        public static class JoinElementsFailures
        {
            public static FailureDefinitionId CannotJoinElementsError { get; } = Id("JoinElementsFailures.CannotJoinElementsError");
            public static FailureDefinitionId CannotJoinElementsWarn { get; } = Id("JoinElementsFailures.CannotJoinElementsWarn");
        }

        public static class OverlapFailures
        {
            public static FailureDefinitionId CurvesOverlap { get; } = Id("OverlapFailures.CurvesOverlap");
            public static FailureDefinitionId DuplicateInstances { get; } = Id("OverlapFailures.DuplicateInstances");
            public static FailureDefinitionId SubregionOverlap { get; } = Id("OverlapFailures.SubregionOverlap");
            public static FailureDefinitionId ToposolidOverlap { get; } = Id("OverlapFailures.ToposolidOverlap");
            public static FailureDefinitionId ToposolidSubregionOverlap { get; } = Id("OverlapFailures.ToposolidSubregionOverlap");
        }

        public static class SiteFailures
        {
            public static FailureDefinitionId CannotIntersectSiteRegions { get; } = Id("SiteFailures.CannotIntersectSiteRegions");
        }

        public static class SweepFailures
        {
            public static FailureDefinitionId CannotDrawSweep { get; } = Id("SweepFailures.CannotDrawSweep");
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        readonly FailuresAccessor accessor;
        FailureProcessingResult result = FailureProcessingResult.Continue;

        internal FailuresProcessingEventArgs(FailuresAccessor accessor)
        {
            this.accessor = accessor;
        }

        public FailuresAccessor GetFailuresAccessor() => accessor;

        public FailureProcessingResult GetProcessingResult() => result;

        public void SetProcessingResult(FailureProcessingResult result)
        {
            this.result = result;
        }
    }
}
