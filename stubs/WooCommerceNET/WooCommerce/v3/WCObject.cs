// Stand-in for the WooCommerceNET client (not served): the store's resources that BEIntegracionesWC uses.
using System.Collections.Generic;
using WooCommerceNET.Base;

namespace WooCommerceNET.WooCommerce.v3;

public class WCObject
{
    /// <summary>
    /// Only these five resources are built, each from the api and its REST path; the library's v3
    /// WCObject also exposes others, such as coupons and webhooks.
    /// </summary>
    public WCObject(RestAPI api)
    {
        Product = new WCItem<Product>(api, "products");
        Category = new WCItem<ProductCategory>(api, "products/categories");
        Attribute = new WCItem<ProductAttribute>(api, "products/attributes");
        Customer = new WCItem<Customer>(api, "customers");
        Order = new WCItem<Order>(api, "orders");
    }

    public WCItem<Product> Product { get; }
    public WCItem<ProductCategory> Category { get; }
    public WCItem<ProductAttribute> Attribute { get; }
    public WCItem<Customer> Customer { get; }
    public WCItem<Order> Order { get; }
}

public class ProductBatch : BatchObject<Product> { }
public class ProductCategoryBatch : BatchObject<ProductCategory> { }
public class CustomerBatch : BatchObject<Customer> { }

/// <summary>Un producto de la tienda.</summary>
public class Product
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public string sku { get; set; }
    public string description { get; set; }
    public string short_description { get; set; }
    public decimal? price { get; set; }
    public decimal? regular_price { get; set; }
    public decimal? sale_price { get; set; }
    public bool? manage_stock { get; set; }
    public int? stock_quantity { get; set; }
    public string catalog_visibility { get; set; }
    public string tax_status { get; set; }
    public string tax_class { get; set; }
    public List<ulong> cross_sell_ids { get; set; }
    public List<ProductCategoryLine> categories { get; set; }
    public List<ProductAttributeLine> attributes { get; set; }
    public List<ProductDefaultAttribute> default_attributes { get; set; }
    public List<ProductImage> images { get; set; }
}

/// <summary>Una categoría de productos; parent es 0 en las de primer nivel.</summary>
public class ProductCategory
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public ulong? parent { get; set; }
    public string description { get; set; }
    public string display { get; set; }
}

/// <summary>La categoría de un producto, por su id.</summary>
public class ProductCategoryLine
{
    public ulong? id { get; set; }
}

/// <summary>Un atributo global de productos (por ejemplo la marca).</summary>
public class ProductAttribute
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public string slug { get; set; }
    public string type { get; set; }
    public string order_by { get; set; }
}

/// <summary>Un atributo en un producto, con sus valores.</summary>
public class ProductAttributeLine
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public bool? visible { get; set; }
    public bool? variation { get; set; }
    public List<string> options { get; set; }
}

public class ProductDefaultAttribute
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public string option { get; set; }
}

public class ProductImage
{
    public ulong? id { get; set; }
    public string name { get; set; }
    public string src { get; set; }
    public int? position { get; set; }
    public string alt { get; set; }
}

/// <summary>Un cliente (o vendedor) de la tienda.</summary>
public class Customer
{
    public ulong? id { get; set; }
    public string email { get; set; }
    public string username { get; set; }
    public string password { get; set; }
    public string first_name { get; set; }
    public string last_name { get; set; }
    public string role { get; set; }
    public CustomerBilling billing { get; set; }
    public CustomerShipping shipping { get; set; }
}

public class CustomerBilling : Direccion
{
    public string email { get; set; }
    public string phone { get; set; }
}

public class CustomerShipping : Direccion { }

/// <summary>Los datos de una dirección de facturación o envío.</summary>
public class Direccion
{
    public string first_name { get; set; }
    public string last_name { get; set; }
    public string company { get; set; }
    public string address_1 { get; set; }
    public string address_2 { get; set; }
    public string city { get; set; }
    public string state { get; set; }
    public string postcode { get; set; }
    public string country { get; set; }
}

/// <summary>Un pedido de la tienda.</summary>
public class Order
{
    public ulong? id { get; set; }
    public ulong? customer_id { get; set; }
    public string status { get; set; }
    public string customer_note { get; set; }
    public string payment_method_title { get; set; }
    public CustomerBilling billing { get; set; }
    public CustomerShipping shipping { get; set; }
    public List<OrderLineItem> line_items { get; set; }
    public List<OrderShippingLine> shipping_lines { get; set; }
}

public class OrderLineItem
{
    public string sku { get; set; }
    public decimal? quantity { get; set; }
    public decimal? price { get; set; }
}

public class OrderShippingLine
{
    public decimal? total { get; set; }
}
