using System;
namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>
    /// An item that makes a member-wise copy of itself.
    /// </summary>
    [Serializable]
    public abstract class CloneableItem<T> where T : CloneableItem<T>
    {
        public T Clone()
        {
            return (T) MemberwiseClone();
        }
    }
}
