using System.Collections.Generic;

namespace Calmelia.Velbelix.AutoCAD.Bridge
{
    /// <summary>
    /// Action 执行接口
    /// </summary>
    internal interface IAutoCADBridgeActionHandler
    {
        /// <summary>
        /// 执行 action
        /// </summary>
        /// <param name="action">action 名</param>
        /// <param name="parameters">请求参数</param>
        /// <returns>action 结果</returns>
        AutoCADBridgeActionResult Execute(string action, Dictionary<string, object> parameters);
    }
}
