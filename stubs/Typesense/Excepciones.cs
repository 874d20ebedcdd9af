// Stand-in for the Typesense client (the Typesense package is not served): the errors the API answers with.
using System;

namespace Typesense;

public class TypesenseApiException : Exception
{
    public int StatusCode { get; }
    public TypesenseApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}

public class TypesenseApiNotFoundException : TypesenseApiException
{
    public TypesenseApiNotFoundException(string message) : base(404, message) { }
}

public class TypesenseApiConflictException : TypesenseApiException
{
    public TypesenseApiConflictException(string message) : base(409, message) { }
}
