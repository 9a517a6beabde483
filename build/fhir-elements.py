#!/usr/bin/env python3
"""Writes the FHIR element list that NameResolver (004, ApiCompatibility.cs) reads to read FHIR XML.

Reads the R4 StructureDefinitions (profiles-types.xml, profiles-resources.xml) from the specification.zip
of the NuGet package Hl7.Fhir.Specification.Data.R4, e.g. after a restore:
  python3 build/fhir-elements.py ~/.nuget/packages/hl7.fhir.specification.data.r4/6.9.0/contentFiles/any/any/specification.zip \
      > 004_DorvaRoApplication/src/DorvaRo.Application/Resources/fhir-elements.txt

Rows for the element paths of every data type's and resource's snapshot:
  list PATH         the element repeats (max *)
  choice PATH[x]    the element is a choice of types
  base PATH TYPE    the element's children are those of TYPE (a complex type, or the element a contentReference names)
Every release reads these R4 rows (no version-marked rows), so the "elem" rows, which only tell releases
apart when NameResolver ranks them, are left out.
"""
import sys
import zipfile
import xml.etree.ElementTree as ET

NS = {"f": "http://hl7.org/fhir"}


def value(node, name):
    child = node.find("f:" + name, NS)
    return None if child is None else child.get("value")


def rows(definition):
    for element in definition.iterfind("f:snapshot/f:element", NS):
        path = value(element, "path")
        if "." not in path:
            continue
        codes = [value(t, "code") for t in element.iterfind("f:type", NS)]
        reference = value(element, "contentReference")
        if path.endswith("[x]"):
            yield "choice " + path
            continue
        listed = value(element, "max") == "*"
        if listed:
            yield "list " + path
        if reference:
            yield "base %s %s" % (path, reference.split("#")[-1])
        elif len(codes) == 1 and codes[0][0].isupper() and codes[0] not in ("Element", "BackboneElement"):
            yield "base %s %s" % (path, codes[0])


def main(zip_path):
    with zipfile.ZipFile(zip_path) as spec:
        print("# FHIR R4 element list for NameResolver, written by build/fhir-elements.py from Hl7.Fhir.Specification.Data.R4")
        for bundle in ("profiles-types.xml", "profiles-resources.xml"):
            root = ET.fromstring(spec.read(bundle))
            for definition in root.iterfind("f:entry/f:resource/f:StructureDefinition", NS):
                if value(definition, "kind") in ("complex-type", "resource") and value(definition, "derivation") != "constraint":
                    for row in rows(definition):
                        print(row)


if __name__ == "__main__":
    main(sys.argv[1])
