/*
 * A customer of one company, one row of the clients table.
 */
namespace FinSuite.App.Data.Models;

/// <summary>
/// Holds a client's identity, contact and address details; Name is the only text that can't be null
/// and starts empty, while every other text field may be null.
/// </summary>
public class Client
{
    public int      Id        { get; set; }
    public int      CompanyId { get; set; }
    public string   Name      { get; set; } = "";
    public string?  Ico       { get; set; }
    public string?  Dic       { get; set; }
    public string?  Street    { get; set; }
    public string?  City      { get; set; }
    public string?  Zip       { get; set; }
    public string?  Email     { get; set; }
    public string?  Phone     { get; set; }
    public string?  Note      { get; set; }
    public DateTime CreatedAt { get; set; }
}
