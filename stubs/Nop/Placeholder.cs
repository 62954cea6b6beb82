namespace Nop.Core; // Stand-in for nopCommerce.
public abstract partial class BaseEntity { public int Id { get; set; } }
