/*
 * Plain record for a coded entry: ParentID refers to another entry's ID, CodeKey and CodeValue
 * identify the entry, SortOrder gives its position and IsDelete flags it. It has no behaviour.
 */
namespace Core.Models;
public class SystemKey
{
    /// <summary> Giá trị định danh của SystemKey </summary>
    public int ID { get; set; }

    /// <summary> Giá trị định danh của SystemKey cha </summary>
    public int ParentID { get; set; }

    /// <summary> Mã kiểu </summary>
    public string CodeKey { get; set; }

    /// <summary> Giá trị kiểu (Value = 1) </summary>
    public int CodeValue { get; set; }

    /// <summary> Các đặc điểm của value, có thể là một xâu chuỗi </summary>
    public string Description { get; set; }

    /// <summary> Thứ tự sắp xếp </summary>
    public int SortOrder { get; set; }

    /// <summary> Trạng thái </summary>
    public bool IsDelete { get; set; }

    /// <summary> Tài liệu, hồ sơ tương ứng </summary>
    public string DossierCateID { get; set; }





}
