<?xml version="1.0" encoding="UTF-8"?>
<!-- Cadena original: "||" y los valores de los atributos, en el orden de la norma del SAT, separados por "|". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:dd="http://www.sat.gob.mx/esquemas/DoctoDigital/1">
  <xsl:output method="text" encoding="UTF-8"/>
  <xsl:template match="@*">|<xsl:value-of select="normalize-space(.)"/></xsl:template>
  <xsl:template match="/">|<xsl:apply-templates select="dd:DoctoDigital"/>||</xsl:template>
  <xsl:template match="dd:DoctoDigital"><xsl:apply-templates select="@Version"/><xsl:apply-templates select="@Folio"/><xsl:apply-templates select="@FechaDocto"/><xsl:apply-templates select="@TipoDocto"/><xsl:apply-templates select="dd:Emisor"/></xsl:template>
  <xsl:template match="dd:Emisor"><xsl:apply-templates select="@ERFC"/><xsl:apply-templates select="@ENombre"/><xsl:apply-templates select="dd:ERepresentanteLegal"/></xsl:template>
  <xsl:template match="dd:ERepresentanteLegal"><xsl:apply-templates select="@ERFCRep"/><xsl:apply-templates select="@ENombreRep"/></xsl:template>
</xsl:stylesheet>
