using System.Windows;

namespace Animator;

public partial class App : Application
{
}
