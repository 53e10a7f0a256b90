using Autodesk.Revit.DB;

namespace ATFRevitRCEHost
{
    /// <summary>
    /// An engine transaction, started on construction; one still open on Dispose is rolled back.
    /// </summary>
    internal sealed class RevitTransaction : IDisposable
    {
        private readonly Transaction m_transaction;

        public RevitTransaction(Document document, string name)
        {
            m_transaction = new Transaction(document, name);
            m_transaction.Start();
        }

        public TransactionStatus Commit() => m_transaction.Commit();

        public TransactionStatus RollBack() => m_transaction.RollBack();

        public void Dispose()
        {
            if (m_transaction.GetStatus() == TransactionStatus.Started)
            {
                m_transaction.RollBack();
            }
            m_transaction.Dispose();
        }
    }
}
