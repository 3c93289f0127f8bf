using System;

namespace Resto.Front.Api.TormeTix
{
    /// <summary>
    /// Запись хранилища, привязанная к заказу.
    /// </summary>
    public interface IStorageItem
    {
        Guid orderId { get; }
    }
}
