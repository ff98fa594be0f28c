/*
 * Records one candidate Python executable path, two dependency flags and a tag; ToString joins
 * path and tag.
 */
namespace WelriDex
{
    /// <summary>
    /// 候选 Python 环境
    /// </summary>
    internal sealed class PythonCandidate
    {
        public string ExePath;
        public bool HasWxauto;
        public bool HasCoreDeps;
        public string Tag;

        public override string ToString()
        {
            return $"{ExePath}   {Tag}";
        }
    }
}
