<?xml version="1.0" encoding="utf-8"?>
<!--
  Declares the toolbar to CorelDRAW: an item that hosts the WPF control BeldeRix.ToolbarHost of
  Addons\BeldeRix\BeldeRix.dll, and the command bar 4b44d8c8-56b5-4ecb-9a9a-2e61ac972401 that holds
  it (ToolbarGuid in the installer's WorkspaceCacheRepair). The rest of CorelDRAW's configuration is
  copied as it is.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="UTF-8" indent="yes" />

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*" />
      <itemData guid="89ebf3b3-7258-4a62-ae9b-b4c719ac1338" type="wpfhost"
                hostedType="Addons\BeldeRix\BeldeRix.dll,BeldeRix.ToolbarHost" enable="true" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*" />
      <commandBarData guid="4b44d8c8-56b5-4ecb-9a9a-2e61ac972401" type="toolbar"
                      nonLocalizableName="BeldeRix" userCaption="AI 工具箱">
        <toolbar>
          <item guidRef="89ebf3b3-7258-4a62-ae9b-b4c719ac1338" />
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
