// Stand-in for Dynamo for Revit's RevitServices library: the transaction manager that wraps document changes.
// Transactions are accepted and not enforced, as Dynamo opens one around each graph run.
using Autodesk.Revit.DB;

namespace RevitServices.Transactions
{
    public class TransactionManager
    {
        public static TransactionManager Instance { get; } = new TransactionManager();

        /// <summary>
        /// Opens nothing, unlike RevitServices, which starts a transaction.
        /// </summary>
        public void EnsureInTransaction(Document document) { }

        public void TransactionTaskDone() { }
    }
}
