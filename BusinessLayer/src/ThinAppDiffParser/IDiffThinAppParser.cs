/*
 * Converts diff data into ThinApp project data. ParseProject builds a whole project from a diff
 * file and MSI build parameters. ParseFileSystem and ParseRegistry each take a section plus diff
 * directories or keys and return a section. ParsethinAppParams converts the diff model's
 * ThinAppParams into the builder's class of the same name, given a 64-bit flag.
 */
using BusinessLayer.DiffModel;
using BusinessLayer.DiffModel.ThinApp;
using BusinessLayer.TreeProcessing.ImportExport;
using VALVINEX.Common.ThinAppBuilder.Project;
using System.Collections.Generic;

namespace BusinessLayer.ThinAppDiffParser {

    internal interface IDiffThinAppParser {
        ThinAppProjectData ParseProject(DiffFile project, BuildMsiParams msiParams);
        ProjectDataFilesystem ParseFileSystem(ProjectDataFilesystem fs, List<TDirectory> dirs);
        ProjectDataRegistry ParseRegistry(ProjectDataRegistry registry, List<TRegKey> keys);
        VALVINEX.Common.ThinAppBuilder.Project.ThinAppParams ParsethinAppParams(DiffModel.ThinApp.ThinAppParams Tparams, bool is64Bit);
    }
}
