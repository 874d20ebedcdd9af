/*
 * Logs WCF client traffic to the console: MessageInspector, once added to an endpoint, registers
 * CustomMessageInspector on the client runtime only, which prints each outgoing request and each
 * incoming reply under a short heading.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Description;
using Comunes;
using Serilog;

// Behavior class
public class MessageInspector : IEndpointBehavior
{
    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
    {
        // Nothing to do here
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        clientRuntime.ClientMessageInspectors.Add(new CustomMessageInspector());
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
        // Nothing to do here
    }

    public void Validate(ServiceEndpoint endpoint)
    {
        // Nothing to do here
    }
}

// Message inspector class
public class CustomMessageInspector : IClientMessageInspector
{
    public void AfterReceiveReply(ref Message reply, object correlationState)
    {
        Console.WriteLine("Analizando respuesta");
        Console.WriteLine(reply.ToString());
    }

    public object BeforeSendRequest(ref Message request, IClientChannel channel)
    {
        Console.WriteLine("Analizando petición");
        Console.WriteLine(request.ToString());
        // No correlation state is kept, so null is returned and reaches AfterReceiveReply as
        // correlationState.
        return null;
    }
}
