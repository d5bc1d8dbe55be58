<?xml version="1.0" encoding="utf-8"?>
<!--
  Docks the toolbar 4b44d8c8-56b5-4ecb-9a9a-2e61ac972401 on top, right after the standard toolbar
  c2b44f69-6dec-444e-a37e-5dbf7ff43dae, in the main and the SDI layouts, with the size that the
  installer's WorkspaceCacheRepair writes. A layout that holds the toolbar already is left as it is;
  everything else is copied.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="container[@guid='Framework_MainFrame-layout' or @guidRef='Framework_MainFrame-layout' or @guid='Framework_SDI-layout' or @guidRef='Framework_SDI-layout']//toolbar[@guidRef='c2b44f69-6dec-444e-a37e-5dbf7ff43dae']">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*" />
    </xsl:copy>
    <xsl:if test="not(../toolbar[@guidRef='4b44d8c8-56b5-4ecb-9a9a-2e61ac972401'])">
      <toolbar guidRef="4b44d8c8-56b5-4ecb-9a9a-2e61ac972401" dock="top" dockHost.size="(514,40)" />
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
