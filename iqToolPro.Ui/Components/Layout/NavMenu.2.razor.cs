using Microsoft.AspNetCore.Components;

namespace iqToolPro.Components.Layout;

public partial class NavMenu
{

}
