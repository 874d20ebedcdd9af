/*
 * Turns decimal stock into a non-negative whole count, flooring and capping at int.MaxValue.
 */
namespace SabioAPI.Services
{
    public static class MeliStock
    {
        public static int Entero(decimal stock)
        {
            if (stock <= 0) return 0;
            return (int)Math.Min(Math.Floor(stock), int.MaxValue);
        }
    }
}
