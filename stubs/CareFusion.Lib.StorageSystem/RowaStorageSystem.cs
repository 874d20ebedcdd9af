// Stand-in for CareFusion.Lib.StorageSystem (Rowa pharmacy picking robot client; the device is not here): the members BE_ROWA calls. It never connects: Connected stays false, the stock is empty, no input is requested and an output process ends at once as aborted.
using System;
using System.Collections.Generic;
using CareFusion.Lib.StorageSystem.Input;
using CareFusion.Lib.StorageSystem.Output;
using CareFusion.Lib.StorageSystem.State;
using CareFusion.Lib.StorageSystem.Stock;

namespace CareFusion.Lib.StorageSystem
{
    public delegate void StateChangedEventHandler(IStorageSystem sender, ComponentState state);
    public delegate void PackInputRequestEventHandler(IStorageSystem sender, IInputRequest request);

    public interface IStorageSystem : IDisposable
    {
        bool Connected { get; }
        event StateChangedEventHandler StateChanged;
        event PackInputRequestEventHandler PackInputRequested;
        void Connect(string address, ushort port);
        void Disconnect();
        List<IArticle> GetStock(bool includePacks, bool includeArticleDetails, string articleId = null, string batchNumber = null, string externalId = null, string stockLocationId = null, string machineLocation = null);
        void GetStockDeliveryInfo(string deliveryNumber);
        IOutputProcess CreateOutputProcess(string orderNumber, int outputDestination, int outputPoint, OutputProcessPriority priority);
    }

    public class RowaStorageSystem : IStorageSystem
    {
        /// <summary>
        /// Both arguments are ignored in this stub. The library uses them for the client identity
        /// and time-out of its robot connection.
        /// </summary>
        public RowaStorageSystem(int clientId, int timeoutMs) { }

        public bool Connected { get; private set; }
        public event StateChangedEventHandler StateChanged;
        public event PackInputRequestEventHandler PackInputRequested;

        /// <summary>No robot to reach: the connection fails.</summary>
        public void Connect(string address, ushort port)
        {
            Connected = false;
            StateChanged?.Invoke(this, ComponentState.NotConnected);
            throw new InvalidOperationException($"No se pudo conectar con el robot en {address}:{port}.");
        }

        public void Disconnect() { Connected = false; }
        /// <summary>
        /// Every filter argument is ignored and the result is always a new empty list. The library
        /// returns the robot's stock matching the filters.
        /// </summary>
        public List<IArticle> GetStock(bool includePacks, bool includeArticleDetails, string articleId = null, string batchNumber = null, string externalId = null, string stockLocationId = null, string machineLocation = null) => new List<IArticle>();
        /// <summary>
        /// The body is empty in this stub, so no request is sent. The library sends the
        /// delivery-info request to the connected robot.
        /// </summary>
        public void GetStockDeliveryInfo(string deliveryNumber) { }
        public IOutputProcess CreateOutputProcess(string orderNumber, int outputDestination, int outputPoint, OutputProcessPriority priority) => new OutputProcess(orderNumber);
        public void Dispose() { Connected = false; }
    }
}

namespace CareFusion.Lib.StorageSystem.State
{
    public enum ComponentState { Ready, NotReady, NotConnected }
}

namespace CareFusion.Lib.StorageSystem.Stock
{
    public interface IPack
    {
        string ArticleId { get; }
        string ScanCode { get; }
    }

    public interface IArticle
    {
        string Id { get; }
        uint Quantity { get; }
    }
}

namespace CareFusion.Lib.StorageSystem.Wwks2.Types
{
    public class Pack : CareFusion.Lib.StorageSystem.Stock.IPack
    {
        public string ArticleId { get; set; }
        public string ScanCode { get; set; }
    }

    public class Article : CareFusion.Lib.StorageSystem.Stock.IArticle
    {
        public string Id { get; set; }
        public uint Quantity { get; set; }
        public List<Pack> Packs { get; set; } = new List<Pack>();
    }
}

namespace CareFusion.Lib.StorageSystem.Input
{
    public enum InputHandling { Allowed, Store, Rejected, ReturnToCustomer }

    public interface IInputPack
    {
        string ScanCode { get; }
        void SetHandling(InputHandling handling);
        void SetArticleInformation(string articleId, string name, string dosageForm, string packagingUnit, uint maxSubItemQuantity, DateTime? expiryDate, string batchNumber);
    }

    public interface IInputRequest
    {
        string Id { get; }
        string ArticleId { get; }
        IInputPack[] Packs { get; }
        void Finish();
    }
}

namespace CareFusion.Lib.StorageSystem.Output
{
    public enum OutputProcessPriority { Low, Normal, High }
    public enum OutputProcessState { Created, InProgress, Removed, Removing, OutputAbort }

    public interface ILabel
    {
        string TemplateId { get; }
        string Content { get; }
    }

    public interface ICriteria
    {
        string ArticleId { get; }
        uint Quantity { get; }
        ILabel[] Labels { get; }
        void AddLabel(string templateId, string content);
    }

    public interface IOutputProcess
    {
        string OrderNumber { get; }
        OutputProcessState State { get; }
        ICriteria[] Criteria { get; }
        CareFusion.Lib.StorageSystem.Stock.IPack[] Packs { get; }
        event EventHandler Finished;
        void AddCriteria(string articleId, uint quantity);
        void Start();
    }

    internal class Label : ILabel
    {
        public string TemplateId { get; set; }
        public string Content { get; set; }
    }

    internal class Criteria : ICriteria
    {
        private readonly List<ILabel> labels = new List<ILabel>();
        public string ArticleId { get; set; }
        public uint Quantity { get; set; }
        public ILabel[] Labels => labels.ToArray();
        public void AddLabel(string templateId, string content) => labels.Add(new Label { TemplateId = templateId, Content = content });
    }

    /// <summary>An order for the robot. With no robot it ends at once, aborted, with no pack delivered.</summary>
    internal class OutputProcess : IOutputProcess
    {
        private readonly List<Criteria> criteria = new List<Criteria>();
        public OutputProcess(string orderNumber) { OrderNumber = orderNumber; }
        public string OrderNumber { get; }
        public OutputProcessState State { get; private set; } = OutputProcessState.Created;
        public ICriteria[] Criteria => criteria.ToArray();
        public CareFusion.Lib.StorageSystem.Stock.IPack[] Packs => Array.Empty<CareFusion.Lib.StorageSystem.Stock.IPack>();
        public event EventHandler Finished;
        public void AddCriteria(string articleId, uint quantity) => criteria.Add(new Criteria { ArticleId = articleId, Quantity = quantity });
        public void Start()
        {
            // Finished is raised synchronously inside Start, so handlers run before Start returns.
            // In the library, the process finishes later, when the robot reports back.
            State = OutputProcessState.OutputAbort;
            Finished?.Invoke(this, EventArgs.Empty);
        }
    }
}
