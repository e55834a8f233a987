<?xml version="1.0" encoding="utf-8"?>
<!-- The closed processes (XMLBuilder.BuildClosedProcessesMessage: /ULM/PROCESSES/PROCESS) as CSV, for
     RequestProcessor.Transform (PROCESSES_CLOSED_REQUEST with format="csv"): a header line, then one line per
     process; the token-flex columns only when the caller passes token_flex = true; every field quoted, quotes inside
     doubled. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:param name="token_flex"/>

  <xsl:template match="/">
    <xsl:text>User Name,Workstation,Closing Time,Proc Name,Features,Reason,Doc Name,Server,First Name,Last Name</xsl:text>
    <xsl:if test="$token_flex = 'true'"><xsl:text>,Family Name,Deprecated Date,Token Rate</xsl:text></xsl:if>
    <xsl:text>&#10;</xsl:text>
    <xsl:for-each select="/ULM/PROCESSES/PROCESS">
      <xsl:call-template name="field"><xsl:with-param name="value" select="@user_name"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@workstation"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@closing_time"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@proc_name"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@features"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@reason"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@doc_name"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@server"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@firstname"/></xsl:call-template>
      <xsl:text>,</xsl:text>
      <xsl:call-template name="field"><xsl:with-param name="value" select="@lastname"/></xsl:call-template>
      <xsl:if test="$token_flex = 'true'">
        <xsl:text>,</xsl:text>
        <xsl:call-template name="field"><xsl:with-param name="value" select="@family_name"/></xsl:call-template>
        <xsl:text>,</xsl:text>
        <xsl:call-template name="field"><xsl:with-param name="value" select="@deprecated_date"/></xsl:call-template>
        <xsl:text>,</xsl:text>
        <xsl:call-template name="field"><xsl:with-param name="value" select="@token_rate"/></xsl:call-template>
      </xsl:if>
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
