/*
 * Holds the rows for the problem grid: InitList replaces DataRecordList with what
 * DBUtil.getOmitTaskProblem returns for the filter. The property raises no change notice, so
 * ProblemDialog calls Refresh after each InitList.
 */
using print_helper.page.Pojo;
using print_helper.util;
using Stylet;

namespace print_helper.page.MainPage;

public class PageDataGridViewModel : Screen
{
    
    protected override void OnInitialActivate()
    {
        base.OnInitialActivate();
        
    }

    public BindableCollection<TaskDocument> DataRecordList { get; set; }

    public void InitList(TaskProblemVo taskProblemVo)
    {
        DataRecordList  = new BindableCollection<TaskDocument>();
        DataRecordList = DBUtil.getOmitTaskProblem(taskProblemVo);
    }
}
