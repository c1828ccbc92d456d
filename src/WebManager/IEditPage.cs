using altaTec.Data;

namespace altaTec.WebManager
{
    /// <summary>
    /// 保存数据之前触发此事件
    /// </summary>
    public delegate void EditSaveEventHandler(DataManager dataManager,string recordId);

    /// <summary>
    /// 编辑数据单元
    /// </summary>
    public interface IEditPage
    {
        /// <summary>
        /// 添加数据之前触发此事件，参加开发中心编辑页面服务器事件normalBeforeAdd模板
        /// </summary>
        event EditSaveEventHandler OnBeforeSave;
        /// <summary>
        /// 添加数据之后触发此事件
        /// </summary>
        event EditSaveEventHandler OnAfterSave;
        
        /// <summary>
        /// 保存数据
        /// </summary>
        string Save();
    }
}
