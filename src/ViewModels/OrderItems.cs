/*
 * Immutable pairs of a display name with either an ad product or a customer id, set once through
 * the constructor and only read afterward.
 */
using BeltaVex.Models;

namespace BeltaVex.ViewModels;

public sealed class BidOrderItem
{
    public AdProductType Product { get; }
    public string Name { get; }
    public BidOrderItem(AdProductType product, string name)
    {
        Product = product;
        Name = name;
    }
}

public sealed class AccountOrderItem
{
    public string CustomerId { get; }
    public string Name { get; }
    public AccountOrderItem(string customerId, string name)
    {
        CustomerId = customerId;
        Name = name;
    }
}
