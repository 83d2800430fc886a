/*
 * Lists the two account modes, ManagedOperator and DirectBrilaVan.
 */
namespace BrilaVan.Windows.Models;

public enum AccountMode
{
    ManagedOperator,
    DirectBrilaVan
}
