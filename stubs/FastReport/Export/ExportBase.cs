// Stand-in for FastReport (not served): the base of the exports. There is no renderer, so an export
// writes nothing and throws NotSupportedException naming the format.
namespace FastReport.Export
{
    public abstract class ExportBase : IDisposable
    {
        protected abstract string Formato { get; }

        public void Export(Report report, Stream stream) => throw SinRenderizador();

        public void Export(Report report, string fileName) => throw SinRenderizador();

        private NotSupportedException SinRenderizador() =>
            new NotSupportedException("FastReport stand-in: there is no report renderer here; nothing was exported to " + Formato + ".");

        public void Dispose()
        {
        }
    }
}
