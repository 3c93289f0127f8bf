// Stands in for iikoFront's plugin API (Resto.Front.Api): the data that the host hands to the plugin.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Data.Devices
{
    public enum FiscalPaymentTypeGroup
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface IRestaurant
    {
        string Currency { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        IEnumerable<IRole> GetUserRoles();
    }

    public interface IRole
    {
        string Name { get; }
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IPaymentDataContext
    {
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        DateTime? CloseTime { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IProduct
    {
        string Name { get; }
        string Number { get; }
        string Description { get; }
        decimal Price { get; }
        IProductCategory Category { get; }
    }

    public interface IProductCategory
    {
        string Name { get; }
    }

    /// <summary>A product, modifier or compound component line of an order.</summary>
    public interface IOrderEntry
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderModifierItem : IOrderEntry
    {
    }

    public interface IOrderProductItem : IOrderItem, IOrderEntry
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderEntry
    {
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderItem
    {
        decimal Amount { get; }
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
        string Name { get; }
    }

    public class BeforeDoCheckActionResult
    {
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult
    {
    }

    public class CashRegisterResult : PostResult
    {
        public string FnSerialNumber { get; set; }
        public int? DocumentNumber { get; set; }
        public string DocumentSign { get; set; }
    }
}
