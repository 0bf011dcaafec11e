/*
 * A dialog that collects a horizontal and vertical offset and a rotate flag; the caller reads X, Y
 * and Rotate after it closes.
 */
namespace Animator;
using System.Windows;
using System.Windows.Controls;


public partial class ShiftWindow : Window{

    public int X,Y;
    public bool Rotate ;
    MainWindow parent;

    public void accept(object sender, RoutedEventArgs e){

        // Text that does not parse leaves X or Y unchanged; cancel sets both to 0 but keeps
        // Rotate.
        if(int.TryParse  (Horz.Text, out int temp)){
            X = temp;
        }
        if(int.TryParse(Vert.Text, out  temp)){
            Y = temp;
        }
        if(rotate.IsChecked == true){
            Rotate = true;
        } else {
            Rotate = false;
        }
        Close();
    }

    public void Window_Loaded(object sender, RoutedEventArgs e){
        Top = parent.Top + (parent.Height - Height) / 2 ;
        Left = parent.Left + (parent.Width - Width) / 2 ;
    }

    public void cancel(object sender, RoutedEventArgs e){
        X =0;
        Y =0;
        Close();
    }

    public ShiftWindow(MainWindow p){
        parent = p;
        InitializeComponent();
    }

}
