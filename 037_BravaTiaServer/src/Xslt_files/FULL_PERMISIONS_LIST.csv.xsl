<?xml version="1.0" encoding="utf-8"?>
<!-- The permission kinds (XMLBuilder.BuildFullPermissionsListMessage:
     /ULM/PERENTITY_PERMISSIONS/PERENTITY_PERMISSION, /ULM/PERFEATURE_PERMISSIONS/PERFEATURE_PERMISSION) as CSV, for
     RequestProcessor.Transform (FULL_PERMISSIONS_LIST_REQUEST with format="csv"): a header line, then one line per
     permission, the first column naming its list; every field quoted, quotes inside doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:text>Type,Name,Value Exists,Units,Help&#10;</xsl:text>
    <xsl:for-each select="/ULM/PERENTITY_PERMISSIONS/PERENTITY_PERMISSION | /ULM/PERFEATURE_PERMISSIONS/PERFEATURE_PERMISSION">
      <xsl:call-template name="field"><xsl:with-param name="value" select="local-name()"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@name"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@value_exists"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@units"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@help"/></xsl:call-template>
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>

  <xsl:template name="field">
    <xsl:param name="value"/>
    <xsl:text>"</xsl:text>
    <xsl:call-template name="double-quotes"><xsl:with-param name="text" select="string($value)"/></xsl:call-template>
    <xsl:text>"</xsl:text>
  </xsl:template>

  <xsl:template name="double-quotes">
    <xsl:param name="text"/>
    <xsl:choose>
      <xsl:when test="contains($text, '&quot;')">
        <xsl:value-of select="substring-before($text, '&quot;')"/>
        <xsl:text>""</xsl:text>
        <xsl:call-template name="double-quotes"><xsl:with-param name="text" select="substring-after($text, '&quot;')"/></xsl:call-template>
      </xsl:when>
      <xsl:otherwise><xsl:value-of select="$text"/></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
