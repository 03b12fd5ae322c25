/*
 * XML shape for a package's dependency settings: a list written as TargetDeviceFamily items and a
 * MainPackageDependency element. Both are plain get/set over backing fields with no checks.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppxDependencies
    {
        private List<AppxTargetDeviceFamily> targetDeviceFamily;
        private AppxMainPackageDependency mainPackageDependency;


        [XmlArrayItem("TargetDeviceFamily")]
        public List<AppxTargetDeviceFamily> TargetDeviceFamily
        {
            get { return targetDeviceFamily; }
            set { targetDeviceFamily = value; }
        }

        [XmlElement("MainPackageDependency")]
        public AppxMainPackageDependency MainPackageDependency
        {
            get { return mainPackageDependency; }
            set { mainPackageDependency = value; }
        }
    }
}
