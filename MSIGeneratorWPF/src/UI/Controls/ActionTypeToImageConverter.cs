/*
 * Turns a WPF multi-binding's first value (a node type or a system resource type, matched by name)
 * and its second value (a change state) into a BitmapImage loaded from the MSIGeneratorWPF
 * assembly's resources. A system resource type decides the icon first. Otherwise the node type and
 * state choose a folder icon or an operation icon, and any other combination yields null.
 * Conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using BusinessLayer;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.Controls
{
    public class ActionTypeToImageConverter : IMultiValueConverter
    {
        #region IMultiValueConverter Members

        /// <summary>
        /// Needs at least two values, and the first two must be non-null, because ToString is
        /// called on both.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            TNode.NodeType nodeType;
            // If the name matches no member, TryParse leaves the enum at its default value instead
            // of throwing, so bad input simply falls through to later cases.
            Enum.TryParse(values[0].ToString(), out nodeType);

            State state;
            Enum.TryParse(values[1].ToString(), out state);

            SystemResourcesItem.SystemResourceType systemResourceType;
            // The same first value is parsed a second time, so one bound string can match either
            // enum.
            Enum.TryParse(values[0].ToString(), out systemResourceType);

            switch (systemResourceType)
            {
                case SystemResourcesItem.SystemResourceType.Service:
                    return new BitmapImage(new Uri("/MSIGeneratorWPF;component/Images/Service.png", UriKind.Relative));

                case SystemResourcesItem.SystemResourceType.Printer:
                    return new BitmapImage(new Uri("/MSIGeneratorWPF;component/Images/Printer.png", UriKind.Relative));

                case SystemResourcesItem.SystemResourceType.NetworkDrive:
                    return new BitmapImage(
                        new Uri("/MSIGeneratorWPF;component/Images/NetworkDrive.png", UriKind.Relative));

                case SystemResourcesItem.SystemResourceType.NetworkConnection:
                    return new BitmapImage(
                        new Uri("/MSIGeneratorWPF;component/Images/NetworkConnection.png", UriKind.Relative));

                case SystemResourcesItem.SystemResourceType.EnvVar:
                    return new BitmapImage(
                        new Uri("/MSIGeneratorWPF;component/Images/CMD.png", UriKind.Relative));

                default:
                    // Section and Key nodes get folder icons for Modified, Added or Deleted, and
                    // these checks run before the generic operation icons.
                    if (nodeType == TNode.NodeType.Section || nodeType == TNode.NodeType.Key)
                        if (state == State.Modified)
                            return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/folder_icon_edited_16x16.png", UriKind.Relative));
                    if (nodeType == TNode.NodeType.Section || nodeType == TNode.NodeType.Key)
                        if (state == State.Added)
                            return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/folder_icon_added_16x16.png", UriKind.Relative));
                    if (nodeType == TNode.NodeType.Section || nodeType == TNode.NodeType.Key)
                        if (state == State.Deleted)
                            return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/folder_icon_deleted_16x16.png", UriKind.Relative));
                    // Other node types reach this point, and so does a Section or Key whose state
                    // was not matched above.
                    if (state == State.Added)
                        return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/operation_plus_16x16.png", UriKind.Relative));
                    if (state == State.Deleted)
                        return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/operation_delete_16x16.png", UriKind.Relative));
                    // For example, a Section in the TextChanged state skips every folder check and
                    // gets the edit icon.
                    if (state == State.Modified || state == State.TextChanged)
                        return new BitmapImage(new Uri("/MSIGeneratorWPF;component/UI/Images/operation_edit_16x16.png", UriKind.Relative));
                    break;
            }
            // Returning null leaves the bound image empty.
            return null;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Throws on every call, so the binding must stay one-way.
            throw new NotImplementedException();
        }

        #endregion
    }
}
