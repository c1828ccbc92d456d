/*
 * Plain holder for one XT_LCSL row's state value, state text and description.
 */
namespace altaTec.WebManager
{
    /// <summary>
    /// 流程实例（XT_LCSL）：状态值、状态描述、描述
    /// </summary>
    public class FlowInstance
    {
        public string StateValue { get; set; }

        public string StateDescription { get; set; }

        public string Description { get; set; }
    }
}
