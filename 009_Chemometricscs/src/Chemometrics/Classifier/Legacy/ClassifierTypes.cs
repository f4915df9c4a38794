/*
 * Contract for nodes of an older classifier tree: display name, background color, deletable flag,
 * parent and child links, and XML export under a given parent node.
 */
using System.Collections.Generic;

using Obrinex.Common;
using Obrinex.Unix;
using Obrinex.Spectroscopy;
using Obrinex.Chemometrics.Method.PCA;

namespace Obrinex.Chemometrics.Classifier.Legacy
{
  public interface ITreeItem
  {
    string              Name            { get; set; }

    double[]            BackgroundColor { get; set; }

    bool                Deletable       { get; set; }

    List<ITreeItem>     Children        { get; set; }

    ITreeItem           Parent          { get; set; }

    void                WriteToXml(System.Xml.XmlDocument doc,
                                   System.Xml.XmlNode     parent);
  }
}
