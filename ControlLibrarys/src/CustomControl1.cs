/*
 * Defines a control whose default style is looked up by its own type in theme resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlLibrarys
{
    public class CustomControl1 : Control
    {
        static CustomControl1()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CustomControl1),
                new FrameworkPropertyMetadata(typeof(CustomControl1)));
        }
    }
}
