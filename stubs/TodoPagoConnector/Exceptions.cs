// Stand-in for the TodoPagoConnector exceptions (the TodoPago gateway client's errors).
using System;

namespace TodoPagoConnector.Exceptions;

public class EmptyFieldException : Exception
{
    public EmptyFieldException(string message) : base(message) { }
    public EmptyFieldException(string message, Exception inner) : base(message, inner) { }
}

public class ResponseException : Exception
{
    public ResponseException(string message) : base(message) { }
    public ResponseException(string message, Exception inner) : base(message, inner) { }
}
