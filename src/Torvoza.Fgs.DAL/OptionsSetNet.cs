/*
 * Returns a system option by name, passing the name unchanged to Generic.GetOptions.
 */
namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 系统参数
    /// </summary>
    public static class OptionsSetNet
    {
        public static string GetOptionDataByName(string name)
        {
            return Generic.GetOptions(name);
        }
    }
}
