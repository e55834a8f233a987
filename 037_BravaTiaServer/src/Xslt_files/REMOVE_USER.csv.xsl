<?xml version="1.0" encoding="utf-8"?>
<!-- The reply of a change (XMLBuilder.BuildUserRemovedMessage, BuildHostRemovedMessage,
     BuildOptionFileRemovedMessage, BuildAddFeatureMessage, BuildSuccessMessage, BuildErrorMessage: /ULM/MESSAGE with
     the id beside it) as CSV, for RequestProcessor.Transform (REMOVE_USER_REQUEST, REMOVE_HOST_REQUEST,
     REMOVE_OPTION_FILE_REQUEST, ADD_FEATURE_DESCRIPTION_REQUEST, UPDATE_POLICY_DETAILS_REQUEST,
     UPDATE_FEATURE_DETAILS_REQUEST with format="csv"): a header line, then one line per MESSAGE; embedded also as
     REMOVE_OPT_FILE, ADD_FEATURE_MESSAGE, UPDATE_POLICY_DETAIS and UpdateFeatureDetailsResponse; every field quoted,
     quotes inside doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:text>Type,Message,ID&#10;</xsl:text>
    <xsl:for-each select="/ULM/MESSAGE">
      <xsl:call-template name="field"><xsl:with-param name="value" select="@type"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="."/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="/ULM/*[not(self::MESSAGE)]/@id | /ULM/ID"/></xsl:call-template>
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
