namespace EvdeFen.Sql {
    /// <summary>
    /// The base interface for query construction 
    /// in order to build parent-child relationship.
    /// </summary>
    public interface IDataNode {
        /// <summary>
        /// IDataAccess and IDataStatement gain their parent links from here.
        /// </summary>
        void SetParent(IDataNode parent);
        IDataNode GetParent();
    }
}
