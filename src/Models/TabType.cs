/*
 * Names the app's tabs; None comes first, so default(TabType) is None.
 */
using Newtonsoft.Json;

namespace EvsaZo.Models
{
  public enum TabType
  {
    None,
    Ixterel,
    Profile,
    Times,
    Challenges,
    Events,
    Ranking,
    Race,
    Community,
    Stats,
    Settings,
    TV
  }
}
