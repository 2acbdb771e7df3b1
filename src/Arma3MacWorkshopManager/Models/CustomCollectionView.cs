/*
 * Subclasses CollectionView without adding or overriding any member.
 */
namespace Arma3MacWorkshopManager.Models;

public class CustomCollectionView : CollectionView
{
}
