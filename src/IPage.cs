/*
 * Interface with one callback, OnShown, for pages to implement.
 */
namespace GalteLix;

public interface IPage
{
    void OnShown();
}
