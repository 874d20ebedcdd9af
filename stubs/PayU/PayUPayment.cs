// Stand-in for the PayU payment request types (the body BE_Tesoreria.EfectuarPagoPayU posts to the PayU server, an outside server): plain generic holders, in the order the caller passes them.
namespace BE_Tesoreria
{
    public record PayUPaymentCall<TApiLogin, TApiKey, TMerchant, TTransaction, TTest>(TApiLogin ApiLogin, TApiKey ApiKey, TMerchant Merchant, TTransaction Transaction, TTest Test);

    public record PayUPaymentPayload<TOrder, TShipping, TCard, TInstallments, T1, T2, T3, T4, T5, T6, T7>(TOrder Order, TShipping Shipping, TCard Card, TInstallments Installments, T1 Extra1, T2 Extra2, T3 Extra3, T4 Extra4, T5 Extra5, T6 Extra6, T7 Extra7);

    public record PayUPaymentHeader<TAccountId, TDescription, TReference, TLanguage, TSignature, TNotifyUrl, TItems, TBuyer, TAddress>(TAccountId AccountId, TDescription Description, TReference ReferenceCode, TLanguage Language, TSignature Signature, TNotifyUrl NotifyUrl, TItems Items, TBuyer Buyer, TAddress Address);

    public record PayUPaymentItems<TItem>(TItem Value);

    public record PayUPaymentItem<TValue, TCurrency>(TValue Value, TCurrency Currency);

    public record PayUPaymentCustomer<TId, TEmail, TDocument, TName, TPhone, TAddress>(TId Id, TEmail Email, TDocument Document, TName Name, TPhone Phone, TAddress Address);

    public record PayUPaymentAddress<TStreet1, TCity, TState, TStreet2, TCountry, TPostalCode, TPhone>(TStreet1 Street1, TCity City, TState State, TStreet2 Street2, TCountry Country, TPostalCode PostalCode, TPhone Phone);

    public record PayUPaymentShipping<TId, TEmail, TDocument, TName, TPhone, TAddress>(TId Id, TEmail Email, TDocument Document, TName Name, TPhone Phone, TAddress Address);

    public record PayUPaymentCard<TNumber, TSecurityCode, TExpiration, TName>(TNumber Number, TSecurityCode SecurityCode, TExpiration ExpirationDate, TName Name);

    public record PayUPaymentInstallments<TCount>(TCount Count);
}
