<?xml version="1.0" encoding="utf-8"?>
<!-- The licence activity by group (XMLBuilder.BuildLicenseActivityByGroupMessage:
     /ULM/ACTIVITY_GROUPS/ACTIVITY_GROUP) as CSV, for RequestProcessor.Transform
     (GET_LICENSE_ACTIVITY_BY_GROUP_REQUEST, GET_FEATURE_DURATIONS_REQUEST, GET_WORKSTATION_DURATIONS_REQUEST with
     format="csv"): a header line, then one line per group; the first column is named by the group_column_name the
     reply carries; every field quoted, quotes inside doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:value-of select="/ULM/ACTIVITY_GROUPS/@group_column_name"/>
    <xsl:text>,Usage Time,Usage Time Filter,Token Usage Time,Token Usage Time Filter&#10;</xsl:text>
    <xsl:for-each select="/ULM/ACTIVITY_GROUPS/ACTIVITY_GROUP">
      <xsl:call-template name="field"><xsl:with-param name="value" select="@group_column"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@usagetime"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@usagetime_filter"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@token_usagetime"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@token_usagetime_filter"/></xsl:call-template>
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
