// The project's CRUD vocabulary (PriviRo.ViewModels.Foundation), used by ACRUDElement and its users.
using System.Threading.Tasks;

namespace PriviRo.ViewModels.Foundation
{
    public interface ICRUDable
    {
        Task<bool> Fetch();
        Task<bool> Update();
        Task<bool> Create();
        Task<bool> Delete();
        void Close();
    }

    /// <summary>
    /// CustomersLVM.Update sets Mode to Update before making the item the ActiveElement.
    /// </summary>
    public enum AccessMode
    {
        ReadOnly,
        Create,
        Update
    }

    public enum Operation
    {
        Read,
        Create,
        Update,
        Delete
    }
}
